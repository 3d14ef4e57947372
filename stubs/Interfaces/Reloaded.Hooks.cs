// Stand-in for the Reloaded.Hooks.Definitions and Reloaded.SharedLib.Hooks packages (the hooks library's
// API), which no registry serves: only the members that the mod calls.
namespace Reloaded.Hooks.Definitions
{
    public interface IReloadedHooks
    {
        /// <summary>Makes a hook that sends calls of the function at <paramref name="address"/> to <paramref name="function"/>.</summary>
        IHook<TFunction> CreateHook<TFunction>(TFunction function, nint address);
    }

    public interface IHook<TFunction>
    {
        /// <summary>Calls the hooked function itself.</summary>
        TFunction OriginalFunction { get; }
        void Activate();
        void Enable();
        void Disable();
    }
}

namespace Reloaded.Hooks.ReloadedII.Interfaces
{
    /// <summary>The hooks controller as the loader registers it.</summary>
    public interface IReloadedHooks : Reloaded.Hooks.Definitions.IReloadedHooks { }
}
