// Stand-in for the Reloaded.Hooks library: instead of patching machine code, it tells the game which
// function a call of a hooked address reaches.
using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;

namespace Host;

public class Hooks : Reloaded.Hooks.ReloadedII.Interfaces.IReloadedHooks
{
    private readonly List<IRoute> hooks = new();

    public IHook<TFunction> CreateHook<TFunction>(TFunction function, nint address)
    {
        var hook = new Hook<TFunction>(function, address);
        lock (hooks) { hooks.Add(hook); }
        return hook;
    }

    /// <returns>The function that a call of <paramref name="address"/> reaches: the newest active hook's detour, else the address itself.</returns>
    public nint Route(nint address)
    {
        lock (hooks) { return hooks.LastOrDefault(hook => hook.Reaches(address))?.Detour ?? address; }
    }

    private interface IRoute
    {
        nint Detour { get; }
        bool Reaches(nint address);
    }

    private class Hook<TFunction>(TFunction function, nint address) : IHook<TFunction>, IRoute
    {
        private bool activated;
        private bool enabled = true;

        public TFunction OriginalFunction { get; } = Marshal.GetDelegateForFunctionPointer<TFunction>(address);
        // Read from the detour each time, so the hook keeps the detour and its function pointer alive.
        public nint Detour => Marshal.GetFunctionPointerForDelegate(function!);
        public bool Reaches(nint target) => activated && enabled && target == address;
        public void Activate() => activated = true;
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
    }
}
