// Stand-in for the Discord desktop client: listens on the pipe that Discord RPC clients look for, in a
// new $XDG_RUNTIME_DIR, answers the handshake with READY for a made-up user, answers each SET_ACTIVITY
// with its activity and each ping with a pong, and prints each activity as one line of JSON.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Host;

public class DiscordServer
{
    private const string READY = """{"cmd":"DISPATCH","evt":"READY","data":{"v":1,"user":{"id":"1","username":"standin","discriminator":"0"},"config":{"cdn_host":"localhost","api_endpoint":"localhost","environment":"standin"}}}""";
    // Prints the activities' text as it is, with no escapes for its symbols.
    private static readonly JsonSerializerOptions PRINTED = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly BlockingCollection<JsonNode?> activities = new();

    /// <summary>The last handshake a client sent.</summary>
    public JsonNode? Handshake { get; private set; }

    public DiscordServer()
    {
        string directory = Directory.CreateTempSubdirectory("discord").FullName;
        // Clients that connect from now on find this listener.
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", directory);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(directory, true);
        var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(Path.Combine(directory, "discord-ipc-0")));
        listener.Listen();
        // Connections are never closed, so no client reconnects to another listener.
        new Thread(() => { while (true) { var client = listener.Accept(); new Thread(() => Serve(client)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
    }

    /// <returns>The next activity received, or null when none comes within the time.</returns>
    public JsonNode? Next(int milliseconds = 10000) => activities.TryTake(out var activity, milliseconds) ? activity : null;

    private void Serve(Socket client)
    {
        var stream = new NetworkStream(client);
        var header = new byte[8];
        while (true)
        {
            stream.ReadExactly(header);
            int opcode = BinaryPrimitives.ReadInt32LittleEndian(header);
            var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
            stream.ReadExactly(body);
            var message = JsonNode.Parse(body)!;
            if (opcode == 0)
            {
                Handshake = message;
                Send(stream, 1, Encoding.UTF8.GetBytes(READY));
            }
            else if (opcode == 1 && (string?)message["cmd"] == "SET_ACTIVITY")
            {
                var activity = message["args"]?["activity"];
                Console.WriteLine(activity?.ToJsonString(PRINTED) ?? "null");
                activities.Add(activity?.DeepClone());
                var answer = new JsonObject { ["cmd"] = "SET_ACTIVITY", ["data"] = activity?.DeepClone(), ["evt"] = null, ["nonce"] = message["nonce"]?.DeepClone() };
                Send(stream, 1, Encoding.UTF8.GetBytes(answer.ToJsonString()));
            }
            else if (opcode == 3) { Send(stream, 4, body); }
        }
    }

    private static void Send(Stream stream, int opcode, byte[] body)
    {
        var frame = new byte[8 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, opcode);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), body.Length);
        body.CopyTo(frame, 8);
        stream.Write(frame);
    }
}
