using Reloaded.Hooks.ReloadedII.Interfaces;
using Reloaded.Mod.Interfaces;

namespace RabbitAndSteel_DicsordRPC.Template;

/// <summary>
/// Contains the context to setup the mod instance.
/// </summary>
public class ModContext
{
    /// <summary>
    /// Use for changing settings externally, and enumerating available mods.
    /// </summary>
    public IModLoader? ModLoader { get; set; }

    /// <summary>
    /// Provides access to the Reloaded.Hooks API.
    /// </summary>
    public IReloadedHooks? Hooks { get; set; }

    /// <summary>
    /// The logger available to the mod.
    /// </summary>
    public ILogger? Logger { get; set; }

    /// <summary>
    /// Entry for this mod's configuration.
    /// </summary>
    public IModConfig? ModConfig { get; set; }

    /// <summary>
    /// The mod instance or owner of this context.
    /// </summary>
    public IMod? Owner { get; set; }
}
