using LorraLia.Shared;
using LorraLia.Shared.Services;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.Services;
using LorraLia.UI.ImportExport;
using LorraLia.UI.MainWindow.Models;
using LorraLia.UI.Prism.Modularity;
using PoeShared;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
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
        // The workspace of auras and folders, and the aura model.
        containerRegistry.Container.RegisterSingleton<AuraSyncService>(typeof(IEyeAuraWorkspace), typeof(ISharedContext));
        containerRegistry.Container.RegisterSingleton<AuraFolderService>(typeof(IAuraCatalog), typeof(IAuraFolderService));
        containerRegistry.RegisterSingleton<IAuraImportExporter, AuraImporter>();
        containerRegistry.RegisterSingleton<IAuraTreeConfigSerializer, AuraTreeConfigSerializer>();
        containerRegistry.RegisterSingleton<IUniqueIdGenerator, UniqueIdGenerator>();
        containerRegistry.RegisterSingleton<IAuraModelFactory, AuraModelFactory>();
        containerRegistry.RegisterSingleton<IUiSharedResourceLatch, UiSharedResourceLatch>();
        containerRegistry.Container.RegisterType<IEyeAuraModel, ComplexAuraModel>();
        containerRegistry.Container.RegisterType<IAuraFolderModel, AuraFolderModel>();
        // The main window's extension slots, which modules fill.
        containerRegistry.Container.RegisterSingleton<MainWindowBlocksRepository>(typeof(IMainWindowBlocksRepository), typeof(IMainWindowBlocksRegistrator));
        // The aura tree: the filtered, sorted tree of folders and auras, whose nodes the adapter makes.
        containerRegistry.Container.RegisterType(typeof(PoeShared.Prism.IFactory<,,>), typeof(PoeShared.Prism.Factory<,,>));
        containerRegistry.Container.RegisterType<LorraLia.UI.AuraTree.Services.IEyeTreeViewAdapter, LorraLia.UI.AuraTree.Services.EyeTreeViewAdapter>();
    }

    public void OnInitialized(IContainerProvider containerProvider)
    {
    }
}
