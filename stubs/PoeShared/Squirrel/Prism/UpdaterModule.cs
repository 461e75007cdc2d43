// Stand-in for the maker's PoeShared.Squirrel library (not served by any registry): the updater
// module that the bootstrapper adds by type. It registers nothing: its update service needs an
// update server, a host this machine lacks.
using Prism.Ioc;
using Prism.Modularity;

namespace PoeShared.Squirrel.Prism;

public sealed class UpdaterModule : IModule
{
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
    }

    public void OnInitialized(IContainerProvider containerProvider)
    {
    }
}
