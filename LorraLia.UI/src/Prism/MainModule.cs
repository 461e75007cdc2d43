using System;
using System.Linq;
using LorraLia.Shared;
using LorraLia.Shared.Bindings;
using LorraLia.Shared.Services;
using LorraLia.UI.AuraEditor.ViewModels;
using LorraLia.UI.Bindings.Models;
using LorraLia.UI.Bindings.ViewModels;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Core.ViewModels;
using LorraLia.UI.ImportExport;
using LorraLia.UI.MainWindow.Models;
using LorraLia.UI.MainWindow.Services;
using LorraLia.UI.MainWindow.ViewModels;
using LorraLia.UI.Prism.Modularity;
using LorraLia.UI.Sharing.Services;
using LorraLia.UI.Sharing.ViewModels;
using LorraLia.UI.Triggers.AuraIsActive;
using LorraLia.Shared.Sharing.Services;
using PoeShared.Native;
using PoeShared.Squirrel.Updater;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Services;
using LorraLia.UI.Updater;
using LorraLia.UI.Phantom;
using PoeShared;
using PoeShared.Dialogs.Services;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.Services;
using PoeShared.UI;
using Prism.Ioc;
using Prism.Modularity;
using Unity;
using Unity.Injection;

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
        containerRegistry.Container.RegisterType<IAuraListStateEvaluator, AuraListStateEvaluator>();
        // Dialogs, one at a time.
        containerRegistry.RegisterSingleton<IMessageBoxService, MessageBoxService>();
        // The module status panel (debug mode) and the forced periodic exit that picks up an updated build.
        containerRegistry.RegisterSingleton<IMainWindowViewModel, PrismModuleStatusViewModel>();
        containerRegistry.RegisterSingleton<IRandomNumberGenerator, RandomNumberGenerator>();
        containerRegistry.RegisterSingleton<UpdateWatcher, UpdateWatcher>();
        // The registry of aura part types; it reads the parts modules record with RegisterAura.
        containerRegistry.Container.RegisterSingleton<AuraRegistry>(typeof(IAuraRegistrator), typeof(IAuraRepository));
        // Import, export and sharing (modules register their share providers with the registry the bootstrapper holds).
        containerRegistry.RegisterSingleton<IClipboardManager, ClipboardManager>();
        containerRegistry.Container.RegisterType<AuraPreviewViewModel2, AuraPreviewViewModel>();
        // Problem reports, handed to the report handler the loader registers.
        containerRegistry.RegisterSingleton<IExceptionReportingService, ExceptionReportingService>();
        containerRegistry.RegisterSingleton<IExceptionDialogDisplayer, ExceptionDialogDisplayer>();
        // The main window's background picture, saved for the next start.
        containerRegistry.Container.RegisterSingleton<MainWindowImageProvider>(typeof(IMainWindowImageProvider), typeof(IWindowSnapshotProvider));
        // The aura tree: the filtered, sorted tree of folders and auras, whose nodes the adapter makes;
        // the main window and the bindings editor share the one tree.
        containerRegistry.Container.RegisterType(typeof(PoeShared.Prism.IFactory<,,>), typeof(PoeShared.Prism.Factory<,,>));
        containerRegistry.Container.RegisterSingleton<LorraLia.UI.AuraTree.Services.IEyeTreeViewAdapter, LorraLia.UI.AuraTree.Services.EyeTreeViewAdapter>();
        containerRegistry.RegisterAura<AuraIsActiveTrigger, AuraIsActiveTriggerEditor>();
        // editors: the aura editor (MainWindowViewModel takes an IAuraEditorOwner and sets its Source to
        // the selected aura) and the editor of each trigger, core and action it lists.
        containerRegistry.RegisterSingleton<IComparisonService, ComparisonService>();
        containerRegistry.Container.RegisterType<IPropertyEditorViewModel, PropertyEditorViewModel>(
            new InjectionConstructor(nameof(PropertyEditorViewModel), new ResolvedParameter<IAuraRepository>()));
        containerRegistry.Container.RegisterType<IAuraEditorOwner, AuraEditorViewModel>();
        // The bindings editor (one popup, handed to the main window and to each aura model).
        containerRegistry.RegisterSingleton<BindablePropertyRepository, BindablePropertyRepository>();
        containerRegistry.RegisterSingleton<IAuraBindingsEditor, AuraBindingsEditor>();
        containerRegistry.Container.RegisterSingleton<ISettingsViewModel, BindingsEditorSettingsViewModel>(nameof(BindingsEditorSettingsViewModel));
        // folder sync: one synchronizer per synced folder, the subscription it follows (a local folder, a
        // share or a stored tree), the plan of changes, and the folder editor that hosts the sync editor.
        containerRegistry.Container.RegisterSingleton<Sync.AuraSyncService>(typeof(Sync.IAuraSyncService));
        containerRegistry.RegisterSingleton<Sync.Merge.IJsonMerger, Sync.Merge.JsonMerger>();
        containerRegistry.RegisterSingleton<Sync.ISyncChangesCalculator, Sync.SyncChangesCalculator>();
        containerRegistry.RegisterSingleton<PoeShared.Prism.IFactory<Sync.Subscriptions.IFolderSubscription, Sync.Subscriptions.AuraFolderSubscriptionConfig>, Sync.Subscriptions.FolderSubscriptionFactory>();
        containerRegistry.Container.RegisterType<FolderEditor.IFolderEditorViewModel, FolderEditor.FolderEditorViewModel>();
        // tree and overlays
        containerRegistry.Container.RegisterType<LorraLia.UI.AuraTree.ViewModels.IOverlayAuraTabViewModel, LorraLia.UI.AuraTree.ViewModels.AuraItemViewModel>();
        containerRegistry.Container.RegisterSingleton<PoeShared.WindowSeekers.WindowSeeker>(typeof(PoeShared.WindowSeekers.IWindowSeeker), typeof(PoeShared.WindowSeekers.IWindowHandleProvider));
        containerRegistry.RegisterSingleton<IWindowListProvider, WindowListProvider>();
        containerRegistry.RegisterSingleton<IWindowMatcher, WindowMatcher>();
        containerRegistry.Container.RegisterType<IWindowSelector, WindowSelector>();
        containerRegistry.Container.RegisterType<IWindowSelectorService, WindowSelector>();
        containerRegistry.Container.RegisterType<IComplexWindowHandleMatcher, CompositeWindowHandleMatcher>();

        // main window: its window services, the settings host, and the update drawer over the update source setting.
        containerRegistry.RegisterSingleton<IWindowTracker, WindowActivityTracker>();
        containerRegistry.Container.RegisterType<IHotkeyTracker, HotkeyTracker>();
        containerRegistry.RegisterSingleton<IHotkeyConverter, PoeShared.UI.Hotkeys.HotkeyConverter>();
        containerRegistry.RegisterSingleton<IGenericSettingsViewModel, GenericSettingsViewModel>();
        containerRegistry.Container.RegisterInstance<IUpdateSourceProvider>(new UpdateSourceProvider(UpdateSettings.WellKnownUpdateSources));
        containerRegistry.RegisterSingleton<IApplicationUpdaterViewModel, ApplicationUpdaterViewModel>();
        containerRegistry.RegisterSingleton<IUpdateNotificationClient, UpdateNotificationClient>();
        containerRegistry.RegisterSingleton<IApplicationUpdater, UpdaterViewModel>();
        containerRegistry.RegisterSingleton<IPhantomCloneService, PhantomCloneService>();
        containerRegistry.RegisterSingleton<IPhantomLauncher, PhantomLicenseMonitor>();
        // region selector: the auras pause while the screen region selector shows RegionSelectorWindow (made
        // by the IFactory<> the app registers); its WPF parts are recorded with the overlays below.
        containerRegistry.RegisterSingleton<LorraLia.Controls.Services.IRegionSelectorService, RegionSelectorService>();
        containerRegistry.Container.RegisterType<AuraListEvaluator.IAuraListEvaluatorViewModel, AuraListEvaluator.AuraListTreeViewAdapter>();

        // overlays: an aura's cores (text, image, window replica, dependencies viewer) each show an
        // overlay window at their position while the aura is active. The registry builds each recorded
        // part at once, and overlay settings and the region selector's window, view model and adorner are
        // WPF types, so they are recorded where the WPF desktop runs (not in a test host without it); so
        // is the main window's settings page, whose config holds the window's WPF place and state.
        if (AppDomain.CurrentDomain.GetAssemblies().Any(x => x.GetName().Name == "PresentationFramework"))
        {
            RegisterRegionSelector(containerRegistry);
            RegisterOverlays(containerRegistry);
            RegisterMainWindowSettings(containerRegistry);
        }
    }

    private static void RegisterOverlays(IContainerRegistry containerRegistry)
    {
        containerRegistry.Container.RegisterType<LorraLia.Controls.Models.IComplexPositionModel, ComplexPositionModel>();
        containerRegistry.Container.RegisterType<Overlay.ViewModels.IOverlayWindowController, Overlay.ViewModels.OverlayWindowController>();
        containerRegistry.Container.RegisterType<Overlay.ViewModels.ITextOverlayViewModel, Overlay.ViewModels.TextOverlayViewModel>();
        containerRegistry.Container.RegisterType<Overlay.ViewModels.IImageOverlayViewModel, Overlay.ViewModels.ImageOverlayViewModel>();
        containerRegistry.Container.RegisterType<Overlay.ViewModels.IReplicaOverlayViewModel, Overlay.ViewModels.ReplicaOverlayViewModel>();
        containerRegistry.RegisterAura<TextOverlayPropertiesVisitor, OverlayTextCoreEditorViewModel>();
        containerRegistry.RegisterAura<OverlayImageAuraCore, OverlayImageCoreEditorViewModel>();
        containerRegistry.RegisterAura<OverlayReplicaCoreModel, OverlayReplicaCoreEditorViewModel>();
        containerRegistry.RegisterAura<OverlayDependenciesViewer, OverlayDependenciesViewerEditorViewModel>();
    }

    private static void RegisterMainWindowSettings(IContainerRegistry containerRegistry)
    {
        containerRegistry.Container.RegisterSingleton<ISettingsViewModel, LorraLiaWindowSettingsViewModel>(nameof(LorraLiaWindowSettingsViewModel));
    }

    private static void RegisterRegionSelector(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterSingleton<PoeShared.RegionSelector.Services.IScreenRegionSelectorService, RegionSelector.Services.ScreenRegionSelectorService>();
        containerRegistry.Container.RegisterType<RegionSelector.ViewModels.IRegionSelectorViewModel, RegionSelector.ViewModels.RegionSelectorViewModel>();
        containerRegistry.Container.RegisterType<LorraLia.Controls.ViewModels.ISelectionAdornerViewModel, RegionSelector.ViewModels.SelectionAdornerViewModel>();
    }

    public void OnInitialized(IContainerProvider containerProvider)
    {
        container.Resolve<UpdateWatcher>();
        // main window: the problem report sits in the status bar.
        container.Resolve<MainWindowBlocksRepository>().AddStatusBarItem(container.Resolve<ErrorReporting.ErrorMonitorViewModel>());
        // main window: a phantom clone loads its plugins once the app has loaded and a licence is active.
        if (container.Resolve<IPhantomCloneService>().IsClone)
        {
            container.Resolve<IPhantomLauncher>().StartPhantomAsync();
        }
    }
}
