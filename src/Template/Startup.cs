/*
 * Serves as the mod loader's entry object, and builds the real Mod when StartEx runs. StartEx
 * casts the loader and config to their full interfaces, gets the logger and the hooks controller,
 * and passes them in a ModContext. The suspend, resume, unload and capability calls are forwarded
 * to the Mod instance.
 */
using Reloaded.Hooks.ReloadedII.Interfaces;
using Reloaded.Mod.Interfaces;
using Reloaded.Mod.Interfaces.Internal;

namespace RabbitAndSteel_DicsordRPC.Template;

    public class Startup : IMod
    {
        /// <summary>
        /// The placeholder built by the parameterless constructor is replaced in StartEx, so loader
        /// calls made before that reach an instance with no hooks.
        /// </summary>
        private ModBase _mod = new Mod();
        private ILogger _logger;
        private IModLoader _modLoader;
        private IReloadedHooks? _hooks;
        private IModConfig _modConfig;

    public void StartEx(IModLoaderV1 loaderApi, IModConfigV1 modConfig)
    {
        _modLoader = (IModLoader)loaderApi;
        _modConfig = (IModConfig)modConfig;
        _logger = (ILogger)_modLoader.GetLogger();
        // If the hooks controller is absent, _hooks stays null and is passed on as null.
        _modLoader.GetController<IReloadedHooks>()?.TryGetTarget(out _hooks);

        _mod = new Mod(new ModContext()
        {
            Logger = _logger,
            Hooks = _hooks,
            ModLoader = _modLoader,
            ModConfig = _modConfig,
            Owner = this,
        });
    }

    private void OnConfigurationUpdated(IConfigurable obj) { }

    /* Mod loader actions. */
    /// <summary>
    /// Suspends the currently loaded mod.
    /// </summary>
    public void Suspend() => _mod.Suspend();

    /// <summary>
    /// Resumes the currently loaded mod.
    /// </summary>
    public void Resume() => _mod.Resume();

    /// <summary>
    /// Unloads the currently loaded mod.
    /// </summary>
    public void Unload() => _mod.Unload();

    public bool CanUnload() => _mod.CanUnload();

    public bool CanSuspend() => _mod.CanSuspend();

    /// <summary>
    /// Calls Disposing through the ModBase type, so the base method runs.
    /// </summary>
    public Action Disposing => () => _mod.Disposing();
}
