// Stand-in for the Reloaded-II mod loader: hands the mod the controllers registered with it and a logger
// that writes each line to standard output.
using Reloaded.Mod.Interfaces;

namespace Host;

public class ModLoader(params object[] controllers) : IModLoader, ILogger
{
    private readonly List<string> lines = new();

    /// <summary>The lines the mod has logged so far.</summary>
    public string[] Lines { get { lock (lines) { return lines.ToArray(); } } }

    public object GetLogger() => this;

    public WeakReference<T>? GetController<T>() where T : class =>
        controllers.OfType<T>().Select(controller => new WeakReference<T>(controller)).FirstOrDefault();

    public void WriteLineAsync(string message)
    {
        lock (lines) { lines.Add(message); }
        Console.WriteLine(message);
    }
}

/// <summary>Stand-in for a mod's configuration entry.</summary>
public class ModConfig : IModConfig { }
