using RabbitAndSteel_DicsordRPC.Template;

namespace Host;

/// <summary>
/// Plays the host's part: the Discord stand-in listening, the game and the hooks registered with the
/// loader, and the mod started as Reloaded-II starts it.
/// </summary>
public class Session
{
    public DiscordServer Discord { get; } = new();
    public Game Game { get; }
    public ModLoader Loader { get; }
    public Startup Mod { get; } = new();

    public Session()
    {
        var hooks = new Hooks();
        Game = new Game(hooks);
        Loader = new ModLoader(Game, hooks);
        Mod.StartEx(Loader, new ModConfig());
    }
}
