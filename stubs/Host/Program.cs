// The example: starts the mod over the stand-ins and plays a scenario, a JSON array of steps, each
// {"set": {global: value, ...}} or {"run": script, "times": n, "args": [...]}.
using System.Text.Json.Nodes;
using Host;

if (args.Length != 1) { Console.Error.WriteLine("usage: Host <scenario file>"); return 1; }
var steps = JsonNode.Parse(File.ReadAllText(args[0]))!.AsArray();
var session = new Session();
session.Game.RaiseReady();
foreach (var step in steps)
{
    if (step!["set"] is JsonNode globals) { session.Game.Set(globals.ToJsonString()); continue; }
    for (int i = 0; i < ((int?)step["times"] ?? 1); i++)
    {
        session.Game.Run((string)step["run"]!, step["args"]?.AsArray().ToArray() ?? []);
    }
}
// Waits until the Discord stand-in has had every activity.
while (session.Discord.Next(2000) != null) { }
return 0;
