/*
 * Drives the main window of the aura editor. It restores the window's placement and the tree
 * layout from two config providers. It turns tree actions into commands that create, copy, import,
 * export and open auras and folders, and it passes busy, pause and dialog state from shared
 * services through to the view. Reactive subscriptions, all held in Anchors, keep the aura and
 * folder editors on the tree selection, pause the workspace while the window is active if that is
 * set, and update taskbar visibility. Each burst of changes to the aura list is throttled on the
 * background scheduler, then both configs are rebuilt from live state and saved, while the first
 * load is scheduled on the UI scheduler after construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DynamicData.Kernel;
using LorraLia.Shared;
using LorraLia.Shared.Bindings;
using LorraLia.UI.AuraEditor.ViewModels;
using LorraLia.UI.AuraListEvaluator;
using LorraLia.UI.AuraTree.Services;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.Services;
using LorraLia.UI.FolderEditor;
using LorraLia.UI.MainWindow.Services;
using LorraLia.UI.Prism.Modularity;
using LorraLia.UI.Sharing.ViewModels;
using LorraLia.UI.Updater;
using PoeShared.Dialogs.Services;
using PoeShared.Dialogs.ViewModels;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Native;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.Services;
using PoeShared.UI;
using PropertyBinder;
using ReactiveUI;
using Unity;

namespace LorraLia.UI.MainWindow.ViewModels;

internal sealed partial class MainWindowViewModel : DisposableReactiveObject, IMainWindowShell
{
    private static readonly IFluentLog Log;
    private static readonly Binder<MainWindowViewModel> Binder;
    /// <summary>
    /// Program started by OpenAppDataDirectoryInExplorer, with the app data directory passed as its
    /// argument.
    /// </summary>
    private static readonly string ExplorerExe;
    /// <summary>
    /// Quiet period for the aura-list change stream: a save runs only after one second passes with
    /// no further change, so a burst of edits leads to one save.
    /// </summary>
    private static readonly TimeSpan ConfigThrottlingTimeout;

    private readonly IAuraListEvaluatorViewModel listTreeViewAdapter;
    private readonly IAppArguments appArguments;
    private readonly IApplicationAccessor application;
    private readonly IEyeAuraWorkspace sharedContext;
    private readonly IAuraTreeConfigSerializer importExportService;
    private readonly IScheduler mainScheduler;
    private readonly IClipboardManager clipboardManager;
    private readonly IConfigProvider<LorraLiaConfig> configProvider;
    private readonly IHotkeyConverter hotkeyConverter;
    private readonly IFactory<IHotkeyTracker> hotkeyTrackerFactory;
    private readonly IWindowSnapshotProvider mainWindowStateProvider;
    private readonly IWindowTracker mainWindowTracker;
    private readonly IMessageBoxService messageBoxService;
    private readonly IUiSharedResourceLatch busyLatch;
    private readonly IScheduler backgroundScheduler;
    private readonly IWindowViewController windowController;
    private readonly IConfigProvider<LorraLiaMainWindowConfig> mainWindowConfigProvider;
    private readonly IFactory<ExportMessageBoxViewModel> exportBoxFactory;
    private readonly IFactory<ImportMessageBoxViewModel> importMessageBoxViewModelFactory;
    /// <summary>
    /// Block collections are taken once from the blocks repository in the constructor and exposed
    /// as they are.
    /// </summary>
    private readonly ReadOnlyObservableCollection<object> statusBarItems;
    private readonly ReadOnlyObservableCollection<object> titleBarItems;
    private readonly ReadOnlyObservableCollection<object> treeHeaderItems;
    private readonly string title;
    /// <summary>
    /// Created from the factory in the constructor, disposed with Anchors, and exposed as
    /// GlobalHotkeyTrigger.
    /// </summary>
    private readonly IHotkeyTracker unlockHotkeyTracker;
    private readonly IApplicationUpdater updater;
    private readonly IAuraBindingsEditor bindingsEditor;

    /// <summary>
    /// Width of the tree column, set only by LoadListLayout. It is Auto when the saved width is not
    /// a positive number.
    /// </summary>
    private GridLength listWidth;
    private double width;
    private double height;
    private double left;
    private double top;
    private WindowState windowState;
    private bool showInTaskbar;
    private Visibility visibility;
    private DpiScale dpi;

    static MainWindowViewModel()
    {
        Log = typeof(MainWindowViewModel).PrepareLogger();
        Binder = new Binder<MainWindowViewModel>();
        ExplorerExe = "explorer.exe";
        ConfigThrottlingTimeout = TimeSpan.FromSeconds(1);
    }

    /// <summary>
    /// Takes the window's last place and layout, creates the toolbar, tree and tray commands over
    /// the workspace, keeps the editors on the selected item, pauses the auras while the window is
    /// active (when set so), saves the workspace when it changes, and starts loading it.
    /// </summary>
    public MainWindowViewModel(
        IAuraListEvaluatorViewModel listTreeViewAdapter,
        IAppArguments appArguments,
        IApplicationAccessor application,
        IEyeAuraWorkspace sharedContext,
        IAuraTreeConfigSerializer importExportService,
        [Dependency("UiScheduler")] IScheduler mainScheduler,
        [Dependency("BackgroundScheduler")] IScheduler backgroundScheduler,
        IClipboardManager clipboardManager,
        IConfigProvider<LorraLiaConfig> configProvider,
        IConfigProvider<LorraLiaMainWindowConfig> mainWindowConfigProvider,
        IHotkeyConverter hotkeyConverter,
        IFactory<IHotkeyTracker> hotkeyTrackerFactory,
        IWindowSnapshotProvider mainWindowStateProvider,
        IWindowTracker mainWindowTracker,
        IMessageBoxService messageBoxService,
        IUiSharedResourceLatch busyLatch,
        IWindowViewController windowController,
        IFactory<ExportMessageBoxViewModel> exportBoxFactory,
        IFactory<ImportMessageBoxViewModel> importMessageBoxViewModelFactory,
        Models.IMainWindowBlocksRepository blocksRepository,
        IApplicationUpdater updater,
        IAuraBindingsEditor bindingsEditor,
        IMainWindowViewModel moduleStatus,
        IGenericSettingsViewModel settings,
        IEyeTreeViewAdapter treeViewAdapter,
        IFolderEditorViewModel folderEditor,
        IAuraEditorOwner auraEditor)
    {
        this.listTreeViewAdapter = listTreeViewAdapter;
        this.appArguments = appArguments;
        this.application = application;
        this.sharedContext = sharedContext;
        this.importExportService = importExportService;
        this.mainScheduler = mainScheduler;
        this.backgroundScheduler = backgroundScheduler;
        this.clipboardManager = clipboardManager;
        this.configProvider = configProvider;
        this.mainWindowConfigProvider = mainWindowConfigProvider;
        this.hotkeyConverter = hotkeyConverter;
        this.hotkeyTrackerFactory = hotkeyTrackerFactory;
        this.mainWindowStateProvider = mainWindowStateProvider;
        this.mainWindowTracker = mainWindowTracker;
        this.messageBoxService = messageBoxService;
        this.busyLatch = busyLatch;
        this.windowController = windowController;
        this.exportBoxFactory = exportBoxFactory;
        this.importMessageBoxViewModelFactory = importMessageBoxViewModelFactory;
        this.updater = updater;
        this.bindingsEditor = bindingsEditor;
        statusBarItems = blocksRepository.StatusBarItems;
        titleBarItems = blocksRepository.TitleBarItems;
        treeHeaderItems = blocksRepository.TreeHeaderItems;
        ModuleStatus = moduleStatus;
        Settings = settings;
        // Of the injected editors, only the tree adapter is added to Anchors here, so disposing
        // this view model disposes it too.
        TreeViewAdapter = treeViewAdapter.AddTo(Anchors);
        FolderEditor = folderEditor;
        AuraEditor = auraEditor;
        title = appArguments.IsDebugMode ? "LorraLia [debug]" : "LorraLia";
        // Each view model gets its own tracker instance from the factory.
        unlockHotkeyTracker = hotkeyTrackerFactory.Create().AddTo(Anchors);

        // The saved bounds and state are written straight into the backing fields, bypassing the
        // setters, so no change notifications fire during construction.
        var bounds = mainWindowConfigProvider.ActualConfig.MainWindowBounds;
        (left, top, width, height) = (bounds.Left, bounds.Top, bounds.Width, bounds.Height);
        windowState = mainWindowConfigProvider.ActualConfig.WindowState;
        // The snapshot provider is attached to the window controller before it is asked for a
        // bitmap. ToImageSource turns that bitmap into a frozen image, or into null when there is
        // none.
        mainWindowStateProvider.AttachWindow(windowController);
        BackgroundImage = ToImageSource(mainWindowStateProvider.CaptureSnapshot());

        // Every command is added to Anchors so it is disposed with the view model. The new-tab
        // command passes renameTab as true, so a new aura opens straight into rename mode.
        CreateNewTabCommand = CommandWrapper.Create<object>(x => CreateNewTab(x, true)).AddTo(Anchors);
        CreateDirectoryCommand = CommandWrapper.Create<object>(CreateDirectory).AddTo(Anchors);
        CopyTabToClipboardCommand = CommandWrapper.Create<object>(SetClipboard).AddTo(Anchors);
        CopyAbsolutePathToClipboard = CommandWrapper.Create<object>(CopyPathToClipboard).AddTo(Anchors);
        PasteTabCommand = CommandWrapper.Create<object>(ImportTabCommand).AddTo(Anchors);
        ExportCommand = CommandWrapper.Create<object>(ExportTabCommand).AddTo(Anchors);
        // Duplicate and close forward directly to the workspace's ExecuteAsync and ShowAsync; this
        // class adds no logic around them.
        DuplicateTabCommand = CommandWrapper.Create<object>(sharedContext.ExecuteAsync).AddTo(Anchors);
        CloseTabCommand = CommandWrapper.Create<object>(sharedContext.ShowAsync).AddTo(Anchors);
        CloseActiveDialogCommand = CommandWrapper.Create(messageBoxService.CloseDialog).AddTo(Anchors);
        OpenAppDataDirectoryCommand = CommandWrapper.Create(OpenAppDataDirectory).AddTo(Anchors);
        ShowAppCommand = CommandWrapper.Create<bool>(ShowApp).AddTo(Anchors);
        ExitAppCommand = CommandWrapper.Create(ExitApp).AddTo(Anchors);

        // Each SelectedAura or SelectedFolder value reported by the tree is pushed into the
        // matching editor, so both editors follow the tree selection.
        TreeViewAdapter.WhenAnyValue(x => x.SelectedAura).Subscribe(UpdateAuraEditor).AddTo(Anchors);
        TreeViewAdapter.WhenAnyValue(x => x.SelectedFolder).Subscribe(UpdateFolderEditor).AddTo(Anchors);
        // These properties are read through from other services. Raising PropertyChanged here is
        // what makes bindings on IsPaused, IsBusy, MessageBox, Dialog and DialogTitle update.
        sharedContext.WhenAnyValue(x => x.IsPaused).Subscribe(_ => RaisePropertyChanged(nameof(IsPaused))).AddTo(Anchors);
        busyLatch.WhenAnyValue(x => x.IsBusy).Subscribe(_ => RaisePropertyChanged(nameof(IsBusy))).AddTo(Anchors);
        messageBoxService.WhenAnyValue(x => x.MessageBox).Subscribe(_ => RaisePropertyChanged(nameof(MessageBox))).AddTo(Anchors);
        messageBoxService.WhenAnyValue(x => x.Dialog).Subscribe(_ => RaisePropertyChanged(nameof(Dialog))).AddTo(Anchors);
        messageBoxService.WhenAnyValue(x => x.DialogTitle).Subscribe(_ => RaisePropertyChanged(nameof(DialogTitle))).AddTo(Anchors);
        // A change to either the setting or the window's activity starts a new evaluation; the
        // combined value is dropped and GetPauseAuraSettings rereads both flags. Switch disposes
        // the previous inner stream, which releases a held pause. Example: with the setting on,
        // activating the window holds a pause; deactivating it switches to an empty stream and the
        // pause is released.
        mainWindowConfigProvider.ListenTo(x => x.PauseAurasWhenWindowIsActive)
            .CombineLatest(mainWindowTracker.WhenAnyValue(x => x.IsActive), (_, _) => true)
            .Select(GetPauseAuraSettings)
            .Select(ActiveWindowPauseWatcher)
            .Switch()
            .Subscribe()
            .AddTo(Anchors);
        // ShowInTaskbar depends on both WindowState and MinimizeToTray, so a change to either one
        // recomputes it. WhenAnyValue also emits the current state when subscribed, which sets
        // ShowInTaskbar at startup.
        this.WhenAnyValue(x => x.WindowState).ToUnit()
            .Merge(mainWindowConfigProvider.ListenTo(x => x.MinimizeToTray).ToUnit())
            .Subscribe(UpdateTaskbarVisibility)
            .AddTo(Anchors);
        // Each StartMinimized value is handled on the UI scheduler, because handling it shows or
        // hides the window.
        CreateStartMinimizedObservable().ObserveOn(mainScheduler).Subscribe(UpdateStartMinimizedState).AddTo(Anchors);
        // Any change to the tab list is mapped to the current full paths, then held until one
        // second of quiet on the background scheduler. GetListConfig then rebuilds both configs
        // from live state for SaveConfig, and an error is logged as a failed save.
        sharedContext.TabListById.Connect().Select(x => (IList<string>) x.Select(y => y.Current.FullPath).ToArray())
            .Throttle(ConfigThrottlingTimeout, backgroundScheduler)
            .Select(GetListConfig)
            .Subscribe(UpdateListConfig, ex => Log.Error("Failed to save the auras", ex))
            .AddTo(Anchors);
        // Links this instance to the static binder's rules; the returned handle is disposed with
        // Anchors.
        Binder.Attach(this).AddTo(Anchors);

        // Loading is scheduled rather than run inline, so the constructor returns before any aura
        // is imported. A faulted load is only logged, and disposing the schedule handle in Anchors
        // cancels the load if it has not run yet.
        mainScheduler.Schedule(() => Start().ContinueWith(x => Log.Error("Failed to load the auras", x.Exception), TaskContinuationOptions.OnlyOnFaulted)).AddTo(Anchors);
    }

    public IAuraListEvaluatorViewModel AuraListTreeViewAdapter => listTreeViewAdapter;

    public LorraLiaConfig ActualConfig => configProvider.ActualConfig;

    public IMainWindowViewModel ModuleStatus { get; }

    public ReadOnlyObservableCollection<object> StatusBarItems => statusBarItems;

    public ReadOnlyObservableCollection<object> TitleBarItems => titleBarItems;

    public ReadOnlyObservableCollection<object> TreeHeaderItems => treeHeaderItems;

    public string Title => title;

    public bool IsElevated => appArguments.IsElevated;

    public IHotkeyTracker GlobalHotkeyTrigger => unlockHotkeyTracker;

    public IApplicationUpdater ApplicationUpdater => updater;

    public IMessageBoxHost MessageBox => messageBoxService.MessageBox;

    public object Dialog => messageBoxService.Dialog;

    public string DialogTitle => messageBoxService.DialogTitle;

    /// <summary>
    /// The window's picture saved when it last closed, or null.
    /// </summary>
    public ImageSource BackgroundImage { get; }

    public IAuraBindingsEditor BindingsEditor => bindingsEditor;

    public CommandWrapper OpenAppDataDirectoryCommand { get; }

    public CommandWrapper ShowAppCommand { get; }

    public CommandWrapper ExitAppCommand { get; }

    public CommandWrapper CreateDirectoryCommand { get; }

    public CommandWrapper ExportCommand { get; }

    public IGenericSettingsViewModel Settings { get; }

    public IEyeTreeViewAdapter TreeViewAdapter { get; }

    public IFolderEditorViewModel FolderEditor { get; }

    public IAuraEditorOwner AuraEditor { get; }

    public Size MinSize { get; }

    public bool IsDebugMode => appArguments.IsDebugMode;

    public bool IsPaused => sharedContext.IsPaused;

    public bool IsBusy => busyLatch.IsBusy;

    /// <summary>
    /// The setter is private; ListWidth is restored by LoadListLayout and read back by
    /// GetActiveMainWindowConfig when saving.
    /// </summary>
    public GridLength ListWidth
    {
        get => listWidth;
        private set => RaiseAndSetIfChanged(ref listWidth, value);
    }

    /// <summary>
    /// Setting the same value raises no notification. Height, Left, Top and WindowState below
    /// follow the same pattern, and all five are saved through GetActiveMainWindowConfig.
    /// </summary>
    public double Width
    {
        get => width;
        set
        {
            if (width == value)
            {
                return;
            }

            width = value;
            RaisePropertyChanged(nameof(Width));
        }
    }

    public double Height
    {
        get => height;
        set
        {
            if (height == value)
            {
                return;
            }

            height = value;
            RaisePropertyChanged(nameof(Height));
        }
    }

    public double Left
    {
        get => left;
        set
        {
            if (left == value)
            {
                return;
            }

            left = value;
            RaisePropertyChanged(nameof(Left));
        }
    }

    public double Top
    {
        get => top;
        set
        {
            if (top == value)
            {
                return;
            }

            top = value;
            RaisePropertyChanged(nameof(Top));
        }
    }

    /// <summary>
    /// A change here feeds the taskbar subscription set up in the constructor.
    /// </summary>
    public WindowState WindowState
    {
        get => windowState;
        set
        {
            if (windowState == value)
            {
                return;
            }

            windowState = value;
            RaisePropertyChanged(nameof(WindowState));
        }
    }

    /// <summary>
    /// Computed only by UpdateTaskbarVisibility.
    /// </summary>
    public bool ShowInTaskbar
    {
        get => showInTaskbar;
        private set => RaiseAndSetIfChanged(ref showInTaskbar, value);
    }

    public Visibility Visibility => visibility;

    /// <summary>
    /// The value lives on the window controller, not in this class, so the equality check compares
    /// against the controller's current value.
    /// </summary>
    public bool Topmost
    {
        get => windowController.Topmost;
        set
        {
            if (Topmost == value)
            {
                return;
            }

            windowController.Topmost = value;
            RaisePropertyChanged(nameof(Topmost));
        }
    }

    public DpiScale Dpi => dpi;

    public CommandWrapper CreateNewTabCommand { get; }

    public CommandWrapper CopyTabToClipboardCommand { get; }

    public CommandWrapper CopyAbsolutePathToClipboard { get; }

    public CommandWrapper DuplicateTabCommand { get; }

    public CommandWrapper UndoCloseTabCommand => sharedContext.UndoCloseTabCommand;

    public CommandWrapper CloseTabCommand { get; }

    public CommandWrapper PasteTabCommand { get; }

    public CommandWrapper CloseActiveDialogCommand { get; }

    private void LoadList()
    {
        Log.Debug(() => "Performing list reload");
    }

    /// <summary>
    /// Delegates exit to the application accessor.
    /// </summary>
    private void ExitApp()
    {
        Log.Debug("User requested creating of new tab, opening file browse window..");
        application.Exit();
    }

    /// <summary>
    /// True shows the window. False follows MinimizeToTray: with it set the window is hidden,
    /// otherwise it is only minimized.
    /// </summary>
    private void ShowApp(bool shouldShow)
    {
        if (shouldShow)
        {
            windowController.Show();
            // A window minimized to the tray comes back in its normal state.
            WindowState = WindowState == WindowState.Minimized ? WindowState.Normal : WindowState;
        }
        else
        {
            if (mainWindowConfigProvider.ActualConfig.MinimizeToTray)
            {
                windowController.Hide();
            }
            else
            {
                windowController.Minimize();
            }
        }
    }

    /// <summary>
    /// Only aura and tree-item parameters count as a selection; anything else, null included, makes
    /// SetClipboard do nothing.
    /// </summary>
    private bool HasSelectedItem(object parameter)
    {
        return parameter is IAuraTreeAura or ITreeViewItemViewModel;
    }

    /// <summary>
    /// The selected item is turned into a config by Deserialize and back into text by Serialize,
    /// and that text goes to the clipboard.
    /// </summary>
    private void SetClipboard(object parameter)
    {
        if (!HasSelectedItem(parameter))
        {
            return;
        }

        Log.Debug(() => $"Copying item to clipboard:\r\n{parameter.Dump()}");

        var config = importExportService.Deserialize(parameter);
        var exported = importExportService.Serialize(config);
        clipboardManager.SetText(exported);
    }

    /// <summary>
    /// Because the method is async, the NotSupportedException for an argument without a path faults
    /// the returned task instead of being thrown at the call.
    /// </summary>
    private async Task CopyPathToClipboard(object arg)
    {
        if (arg is not IHasPath hasPath)
        {
            throw new NotSupportedException($"Can't get path to copy from parameter {arg}");
        }

        clipboardManager.SetText(hasPath.FullPath);
    }

    /// <summary>
    /// Null becomes an empty string, which the string arm turns into a top-level "New Folder". An
    /// aura node or aura supplies its Path, and a folder node supplies its FullPath. Example:
    /// folder A\B gives A\B\New Folder. The item found for that path is put into rename mode,
    /// selected, and has its parent directories expanded.
    /// </summary>
    private async Task CreateDirectory(object parameter)
    {
        parameter ??= string.Empty;

        var selectedItem = parameter switch
        {
            IAuraTreeAuraNode node => node.Value.Path,
            IAuraTreeAura aura => aura.Path,
            IAuraTreeFolderNode folder => folder.FullPath,
            string path => path,
            _ => throw new ArgumentOutOfRangeException(nameof(parameter), parameter, $"Unsupported parameter type {parameter.GetType()}: {parameter}")
        };

        // The path from an aura can be null, so it falls back to the empty string.
        var folderPath = Path.Combine(selectedItem ?? string.Empty, "New Folder");
        var newFolder = await TreeViewAdapter.FindTreeItemAsync(folderPath);

        newFolder.RenameCommand.Execute(null);
        TreeViewAdapter.SelectedItem = newFolder;
        newFolder.ExpandParentDirectories();
    }

    private async Task CreateNewTab(object arg, bool renameTab)
    {
        // Same parameter rules as CreateDirectory: null means top level, and any other type throws
        // ArgumentOutOfRangeException.
        var parameter = arg ?? string.Empty;

        var folderPath = parameter switch
        {
            IAuraTreeAuraNode node => node.Value.Path,
            IAuraTreeAura aura => aura.Path,
            IAuraTreeFolderNode folder => folder.FullPath,
            string path => path,
            _ => throw new ArgumentOutOfRangeException(nameof(arg), arg, $"Unsupported parameter type {arg.GetType()}: {arg}")
        };

        // GenerateValidName gets a predicate that is true only when no aura exists at the folder
        // plus the candidate, so the chosen name does not clash with an aura already in that
        // folder.
        var overlayModel = OverlayAuraProperties.Default with
        {
            Path = folderPath,
            Name = PathUtils.GenerateValidName("Aura", filePathSegment => !sharedContext.AurasByPath.Lookup(Path.Combine(folderPath, filePathSegment)).HasValue)
        };
        Log.Debug(() => $"New tab:\n\t{overlayModel.FullPath}, id: {overlayModel.Id}");

        // FixInvalidIds is set for this one-model import. Single then throws unless exactly one
        // aura comes back.
        var externalTabs = await sharedContext.FindAurasAsync(new ImportOptions(new[] { overlayModel })
        {
            FixInvalidIds = true
        });

        var createdTab = externalTabs.Single();
        Log.Debug(() => $"Created tab:\n\t{createdTab.Dump()}");

        // A created aura with no tree node stops the command with InvalidStateException before
        // anything is selected.
        var newNode = TreeViewAdapter.GetTreeNodeFor(createdTab);
        if (newNode == null)
        {
            throw new InvalidStateException($"Failed to find tree node for {createdTab}");
        }

        // Rename starts only for overlay auras whose rename command can run; the new node is
        // selected in every case.
        if (renameTab && createdTab is IOverlayAuraTabViewModel && newNode.RenameCommand.CanExecute(null))
        {
            newNode.RenameCommand.Execute(null);
        }

        Log.Debug(() => "Selecting pasted tab as selected item");
        TreeViewAdapter.SelectedItem = newNode;
        newNode.ExpandParentDirectories();
    }

    private async Task ExportTabCommand(object arg)
    {
        // Serialize followed by DeserializeFromText produces the content object the export box
        // shows. The box is disposed once the dialog task completes.
        var content = importExportService.DeserializeFromText(importExportService.Serialize(arg));

        using var exportMessageBox = exportBoxFactory.Create();
        exportMessageBox.Content = content;
        await messageBoxService.ShowDialog("Export", exportMessageBox);
    }

    private async Task ImportTabCommand(object arg)
    {
        using var importMessageBoxViewModel = importMessageBoxViewModelFactory.Create();

        // A non-empty string argument is read as a file path. Anything else, null or non-string
        // included, falls back to the clipboard text.
        var fromFilePath = arg as string;
        string content;
        if (fromFilePath != null && !string.IsNullOrEmpty(fromFilePath))
        {
            content = File.ReadAllText(fromFilePath);
        }
        else
        {
            content = clipboardManager.GetText();
        }

        // The text is only handed to the import box, which is shown as a dialog; this method
        // parses nothing.
        importMessageBoxViewModel.Content = content;
        await messageBoxService.ShowDialog("Import Tabs", importMessageBoxViewModel);
    }

    /// <summary>
    /// Both steps run on the thread pool one after the other: auras and folders first, then the
    /// list layout, so the filter and sort settings are applied after the tree has its items.
    /// </summary>
    private async Task Start()
    {
        Log.Debug(() => "Performing async Start, Loading list component layout..");
        await Task.Run(LoadActiveConfig);

        Log.Debug(() => "List component layout loaded");
        Log.Debug(() => "Performing async Start, Loading states layout..");
        await Task.Run(LoadActiveListLayout);

        Log.Debug(() => "Startup has been finished");
    }

    private async Task LoadConfig(LorraLiaConfig aurasConfig)
    {
        using var timer = Log.CreateProfiler(nameof(LoadConfig));

        Log.Debug(() => "Loading auras and folders from config");
        // Invalid folders are dropped, and the rest are deduplicated by FullPath, keeping the
        // first of each. The count check also catches duplicates, but the warning lists only the
        // invalid ones. Example: 5 folders with one invalid and one repeated path leave 3, and the
        // warning shows the 1 invalid folder.
        var folders = aurasConfig.Folders
            .Where(x => x.IsValid)
            .DistinctBy(x => x.FullPath)
            .ToArray();
        if (folders.Length != aurasConfig.Folders.Length)
        {
            var invalidFolders = aurasConfig.Folders.Where(x => !x.IsValid).ToArray();
            Log.Warn("Some folders are invalid and will be skipped:\n" + invalidFolders.DumpToTable("\n"));
        }

        // Auras are only filtered for validity and are not deduplicated.
        var auras = aurasConfig.Auras
            .Where(x => x.IsValid)
            .ToArray();
        if (auras.Length != aurasConfig.Auras.Length)
        {
            var invalidAuras = aurasConfig.Auras.Where(x => !x.IsValid).ToArray();
            Log.Warn("Some auras are invalid and will be skipped:\n" + invalidAuras.DumpToTable("\n"));
        }

        var snapshot = new AuraTreeSnapshot(auras, folders);
        Log.Debug(() => $"Loading auras snapshot: {snapshot}");

        // This startup load skips permission checks and uses the CopyAll conflict strategy.
        var importOptions = new ImportOptions(snapshot)
        {
            IgnorePermissionChecks = true,
            ConflictResolutionStrategy = ConflictResolution.CopyAll
        };
        var loadedAuras = await sharedContext.FindAurasAsync(importOptions);
        Log.Debug(() => $"Loaded {loadedAuras.Count} auras");

        // The saved id is tried as an aura first, then as a folder. An id that matches neither
        // leaves nothing selected and writes no log entry.
        if (!string.IsNullOrEmpty(aurasConfig.SelectedItemId))
        {
            Log.Debug(() => "Restoring selected item: " + aurasConfig.SelectedItemId);
            var selectedAura = sharedContext.AurasById.Lookup(aurasConfig.SelectedItemId).ValueOrDefault();
            if (selectedAura != null)
            {
                Log.Debug(() => $"Selecting aura {selectedAura}");
                selectedAura.IsSelected = true;
            }
            else
            {
                var selectedFolder = sharedContext.FoldersById.Lookup(aurasConfig.SelectedItemId).ValueOrDefault();
                if (selectedFolder != null)
                {
                    Log.Debug(() => $"Selecting folder {selectedFolder}");
                    selectedFolder.IsSelected = true;
                }
            }
        }
    }

    private async Task OpenAppDataDirectory()
    {
        // Runs on the thread pool so that creating the directory and starting the process do not
        // block the UI thread.
        await Task.Run(OpenAppDataDirectoryInExplorer);
    }

    private void SaveConfig(LorraLiaConfig aurasConfig, LorraLiaMainWindowConfig mainWindowConfig)
    {
        using var timer = Log.CreateProfiler(nameof(SaveConfig));
        timer.Step("Serializing states");
        // The aura config is saved before the window config. If the first save throws, the second
        // does not run and the error reaches the save subscription's handler.
        configProvider.Save(aurasConfig);
        timer.Step("Saving main window config");
        mainWindowConfigProvider.Save(mainWindowConfig);
        timer.Step("Main window config saved");
        timer.Step("Config saved");
    }

    private (LorraLiaConfig addList, LorraLiaMainWindowConfig state) GetActiveConfigWithLayout()
    {
        // Both configs are built from live state at the moment of the call.
        return (GetActiveConfig(), GetActiveMainWindowConfig());
    }

    /// <summary>
    /// The window's place and the tree's layout now, over the saved window config.
    /// </summary>
    private LorraLiaMainWindowConfig GetActiveMainWindowConfig()
    {
        // A star or Auto list width is saved as 0, which LoadListLayout turns back into Auto. Sort
        // rules are stored as a two-element array, primary first and secondary second.
        return mainWindowConfigProvider.ActualConfig with
        {
            MainWindowBounds = new Rect(Left, Top, Width, Height),
            WindowState = WindowState,
            ListWidth = ListWidth.IsAbsolute ? ListWidth.Value : 0,
            ShowArchive = TreeViewAdapter.ShowArchived,
            TreeFilter = TreeViewAdapter.FilterText,
            TreeFilterMatchCase = TreeViewAdapter.FilterMatchCase,
            TreeFilterIsRegex = TreeViewAdapter.FilterIsRegex,
            Topmost = Topmost,
            AuraSortRules = new[] { TreeViewAdapter.PrimarySortType, TreeViewAdapter.SecondarySortType },
        };
    }

    private LorraLiaConfig GetActiveConfig()
    {
        using var timer = Log.CreateProfiler(nameof(GetActiveConfig));
        timer.Step("Reading auras");
        // Each tab's Properties becomes one saved aura entry, in the order of the tab list's
        // items.
        var cores = sharedContext.TabListById.Items.Select(aura => aura.Properties).ToArray();
        timer.Step($"Cores: {cores.Length}");

        // The with expression copies the current config, so setting Folders and SelectedItemId
        // below changes only the copy. SelectedItemId becomes null when nothing is selected.
        var result = configProvider.ActualConfig with {Auras = cores};

        var folders = sharedContext.FoldersById.Items.Select(x => x.Properties).ToArray();
        result.Folders = folders;

        result.SelectedItemId = TreeViewAdapter.SelectedItem?.Id;
        timer.Step("List saved");

        return result;
    }

    private void LoadListLayout(LorraLiaMainWindowConfig activeConfig)
    {
        using var timer = Log.CreateProfiler(nameof(LoadListLayout));

        // A width of zero, a negative width or NaN gives Auto. Any other value becomes a fixed
        // pixel width. Example: 0 becomes Auto and 250 becomes 250 px.
        ListWidth = activeConfig.ListWidth <= 0 || double.IsNaN(activeConfig.ListWidth)
            ? GridLength.Auto
            : new GridLength(activeConfig.ListWidth, GridUnitType.Pixel);

        TreeViewAdapter.ShowArchived = activeConfig.ShowArchive;
        TreeViewAdapter.FilterText = activeConfig.TreeFilter;
        TreeViewAdapter.FilterMatchCase = activeConfig.TreeFilterMatchCase;
        TreeViewAdapter.FilterIsRegex = activeConfig.TreeFilterIsRegex;
        // The filter box opens only when a filter text was restored.
        TreeViewAdapter.FilterIsOpen = !string.IsNullOrEmpty(TreeViewAdapter.FilterText);
        Topmost = activeConfig.Topmost;
        // A null rule array leaves the adapter's sorting unchanged. A length other than 2 logs a
        // warning and returns, after every other setting above has already been applied.
        if (activeConfig.AuraSortRules is not null)
        {
            if (activeConfig.AuraSortRules.Length != 2)
            {
                Log.Warn("Unexpected sort type rules length: " + activeConfig.AuraSortRules.Dump());
                return;
            }

            TreeViewAdapter.PrimarySortType = activeConfig.AuraSortRules[0];
            TreeViewAdapter.SecondarySortType = activeConfig.AuraSortRules[1];
        }
    }

    internal static ImageSource ToImageSource(System.Drawing.Bitmap snapshot)
    {
        // Null gives null, so a window with no saved picture gets no background image.
        if (snapshot == null)
        {
            return null;
        }

        // The bitmap is disposed after being written into memory as PNG. The OnLoad cache option
        // decodes the image fully before the stream is disposed, and Freeze makes the result
        // usable from other threads.
        using (snapshot)
        {
            using var stream = new MemoryStream();
            snapshot.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            stream.Position = 0;
            var result = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            result.Freeze();
            return result;
        }
    }

    private void UpdateFolderEditor(IAuraFolderModel folder)
    {
        FolderEditor.Folder = folder;
    }

    /// <summary>
    /// Whatever value the tree reports, null included, is passed on unchanged.
    /// </summary>
    private void UpdateAuraEditor(IAuraTreeAura aura)
    {
        AuraEditor.Source = aura;
    }

    private IObservable<Unit> AuraOverlayPauseWatcher(bool needsPause)
    {
        if (!needsPause)
        {
            return Observable.Empty<Unit>();
        }

        return Observable.Using(sharedContext.Pause, obs => Observable.Never<Unit>());
    }

    private (bool PauseAurasWhenWindowIsActive, bool MainWindowIsActive) GetPauseAuraSettings(bool arg)
    {
        // The incoming value is not used. Both flags are reread from their sources when the
        // emission arrives.
        return (mainWindowConfigProvider.ActualConfig.PauseAurasWhenWindowIsActive, mainWindowTracker.IsActive);
    }

    private IObservable<Unit> ActiveWindowPauseWatcher((bool PauseAurasWhenWindowIsActive, bool MainWindowIsActive) settings)
    {
        // A pause is held only while both flags are true. Observable.Using calls
        // sharedContext.Pause when subscribed and disposes its result when Switch moves on or the
        // subscription ends; Never keeps the pause open until then.
        if (!settings.PauseAurasWhenWindowIsActive || !settings.MainWindowIsActive)
        {
            return Observable.Empty<Unit>();
        }

        return Observable.Using(sharedContext.Pause, obs => Observable.Never<Unit>());
    }

    private void UpdateTaskbarVisibility(Unit arg)
    {
        // Example: minimized with MinimizeToTray set gives false. Minimized without it, or any
        // other window state, gives true.
        ShowInTaskbar = !(WindowState == WindowState.Minimized && mainWindowConfigProvider.ActualConfig.MinimizeToTray);
    }

    private IObservable<bool> CreateStartMinimizedObservable()
    {
        return mainWindowConfigProvider.ListenTo(x => x.StartMinimized);
    }

    /// <summary>
    /// True hides the window and false shows it, through the window controller.
    /// </summary>
    private void UpdateStartMinimizedState(bool minimized)
    {
        if (!minimized)
        {
            Log.Debug(() => "Showing app window");
            windowController.Show();
            return;
        }

        Log.Debug(() => "Hiding app window");
        windowController.Hide();
    }

    private (LorraLiaConfig addList, LorraLiaMainWindowConfig state) GetListConfig(IList<string> aurasSelectedPaths)
    {
        // Rebuilds both configs from the current workspace and window state each time the throttle
        // lets a change through.
        return GetActiveConfigWithLayout();
    }

    private void UpdateListConfig((LorraLiaConfig addList, LorraLiaMainWindowConfig state) tuple)
    {
        SaveConfig(tuple.addList, tuple.state);
    }

    private Task LoadActiveConfig()
    {
        return LoadConfig(configProvider.ActualConfig);
    }

    private void LoadActiveListLayout()
    {
        LoadListLayout(mainWindowConfigProvider.ActualConfig);
    }

    private void OpenAppDataDirectoryInExplorer()
    {
        Log.Debug(() => "AppDataDirectory: " + appArguments.AppDataDirectory);
        // A missing directory is created first, so the explorer opens on a folder that exists.
        if (!Directory.Exists(appArguments.AppDataDirectory))
        {
            Log.Debug(() => "Creating missing directory: " + appArguments.AppDataDirectory);
            Directory.CreateDirectory(appArguments.AppDataDirectory);
        }

        Process.Start(ExplorerExe, appArguments.AppDataDirectory);
    }
}
