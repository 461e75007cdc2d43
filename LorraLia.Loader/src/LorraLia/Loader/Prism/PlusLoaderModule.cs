namespace LorraLia.Loader.Prism;

using LorraLia.Loader.Hub;
using LorraLia.Loader.Security;
using LorraLia.Loader.Services;
using LorraLia.Loader.Shared.Prism;
using LorraLia.Loader.Sharing.Services;
using LorraLia.Shared.Services;
using LorraLia.Shared.Sharing.Services;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using global::Prism.Ioc;
using global::Prism.Modularity;
using Unity;

public sealed class PlusLoaderModule : DisposableReactiveObject, IDynamicModule
{
    private static readonly IFluentLog Log = typeof(PlusLoaderModule).PrepareLogger();

    private readonly IUnityContainer container;

    public PlusLoaderModule(IUnityContainer container)
    {
        Guard.ArgumentNotNull(container, nameof(container));
        this.container = container;
    }

    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // Registration goes through container extensions; the IfNotExists form means calling this
        // more than once adds it only once.
        container.AddNewExtensionIfNotExists<LoaderContainerExtension>();
        container.AddNewExtensionIfNotExists<PlusLoaderRegistrations>();
    }

    public void OnInitialized(IContainerProvider containerProvider)
    {
        container.Resolve<IShareProviderRegistrator>().Register(container.Resolve<NativeShareProvider>());
        // The module keys a licence brings load their modules; the login panel sits in the title bar.
        container.Resolve<ILicensedModuleLoader>();
        container.Resolve<IMainWindowBlocksRegistrator>()
            .AddTitleBarItem(container.Resolve<HubConnectionStatusViewModel>().AddTo(Anchors))
            .AddTo(Anchors);
    }
}
