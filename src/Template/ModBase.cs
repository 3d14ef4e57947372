using RabbitAndSteel_DicsordRPC.Template;
using Reloaded.Mod.Interfaces;
using Reloaded.Hooks.ReloadedII.Interfaces;

namespace RabbitAndSteel_DicsordRPC.Template;

/// <summary>
/// The base object holding the mod. 
/// </summary>
public class ModBase
{
    /// <summary>
    /// Returns whether the mod supports suspending. 
    /// </summary>
    public virtual bool CanSuspend() => false;

    /// <summary>
    /// Returns whether the mod supports being unloaded. 
    /// </summary>
    public virtual bool CanUnload() => false;

    /// <summary>
    /// Called when the mod is being suspended.
    /// </summary>
    public virtual void Suspend() { }

    /// <summary>
    /// Called when the mod is being unloaded.
    /// </summary>
    public virtual void Unload() { }

    /// <summary>
    /// Called when the mod is being disposed, right before exiting.
    /// </summary>
    public virtual void Disposing() { }

    /// <summary>
    /// Called when the mod is being resumed.
    /// </summary>
    public virtual void Resume() { }
}
