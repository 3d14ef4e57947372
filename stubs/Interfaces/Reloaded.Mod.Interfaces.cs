// Stand-in for the Reloaded.Mod.Interfaces package (the Reloaded-II mod loader's API), which no registry
// serves: only the members that the mod calls or implements.
namespace Reloaded.Mod.Interfaces.Internal
{
    public interface IModLoaderV1
    {
        object GetLogger();
    }

    public interface IModConfigV1 { }
}

namespace Reloaded.Mod.Interfaces
{
    using Reloaded.Mod.Interfaces.Internal;

    public interface IModLoader : IModLoaderV1
    {
        /// <returns>The registered controller that is a <typeparamref name="T"/>, or null.</returns>
        WeakReference<T>? GetController<T>() where T : class;
    }

    public interface ILogger
    {
        void WriteLineAsync(string message);
    }

    public interface IModConfig : IModConfigV1 { }

    public interface IConfigurable { }

    /// <summary>The type the loader creates from a mod's DLL and calls.</summary>
    public interface IMod
    {
        void StartEx(IModLoaderV1 loaderApi, IModConfigV1 modConfig);
        void Suspend();
        void Resume();
        void Unload();
        bool CanUnload();
        bool CanSuspend();
        Action Disposing { get; }
    }
}
