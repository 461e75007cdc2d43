// Stand-in for the maker's PoeShared.Squirrel library (not served by any registry): the updater
// module that the bootstrapper adds by type. It registers only the package manager: its update
// service needs an update server, a host this machine lacks.
using PoeShared.Squirrel.Update;
using Prism.Ioc;
using Prism.Modularity;

namespace PoeShared.Squirrel.Prism;

public sealed class UpdaterModule : IModule
{
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterSingleton<IAppUpdateManager, AppUpdateManager>();
    }

    public void OnInitialized(IContainerProvider containerProvider)
    {
    }
}
