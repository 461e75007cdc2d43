using LorraLia.Shared.Services;
using LorraLia.UI.Prism.Modularity;
using PoeShared;
using PoeShared.Services;
using Prism.Ioc;
using Prism.Modularity;
using Unity;

namespace LorraLia.UI.Prism;

internal sealed partial class MainModule : IModule
{
    private readonly IUnityContainer container;

    /// <summary>
    /// The module keeps the container it is constructed with; a null container fails here, at
    /// construction, rather than at first use.
    /// </summary>
    public MainModule(IUnityContainer container)
    {
        Guard.ArgumentNotNull(container, nameof(container));
        this.container = container;
    }

    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterSingleton<ISevenZipWrapper, SevenZipWrapper>();
        containerRegistry.RegisterSingleton<IAppModuleLoader, PrismModuleLoader>();
    }

    public void OnInitialized(IContainerProvider containerProvider)
    {
    }
}
