using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Kernel;
using LorraLia.Loader.Services;
using LorraLia.Shared;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Models;
using LorraLia.UI.ImportExport;
using LorraLia.UI.Scaffolding;
using LorraLia.UI.Sync;
using PoeShared.Dialogs.Services;
using PoeShared.Logging;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using ReactiveUI;

namespace LorraLia.UI.Core.Services;

/// <summary>
/// The constructor of the workspace, the members of IEyeAuraWorkspace that its other parts lack,
/// and the small helper types its parts name.
/// </summary>
internal sealed partial class AuraSyncService
{
    static AuraSyncService()
    {
        log = typeof(AuraSyncService).PrepareLogger();
        retryLimit = 100;
        batchSize = 5;
    }

    public AuraSyncService(
        IAuraImportExporter importExporter,
        IAuraSyncService syncService,
        IAuraTreeConfigSerializer treeBuilder,
        IFactory<IOverlayAuraTabViewModel, OverlayAuraProperties> overlayTabFactory,
        IAuraCatalog tabSelectionTracker,
        IUniqueIdGenerator idGenerator,
        IMessageBoxService messageBox,
        IUiSharedResourceLatch uiLatch,
        IAuraRepository auraRepository,
        ILicenseSession licenseSession)
    {
        this.importExporter = importExporter;
        this.syncService = syncService;
        this.treeBuilder = treeBuilder;
        this.overlayTabFactory = overlayTabFactory;
        this.tabSelectionTracker = tabSelectionTracker;
        this.idGenerator = idGenerator;
        this.messageBox = messageBox;
        this.uiLatch = uiLatch;
        this.auraRepository = auraRepository;

        concurrencyLimiter = new ConcurrencyLimiter().AddTo(Anchors);
        // The licence decides how many auras may run at once; without a licence that raises it,
        // the unlicensed limit applies.
        licenseSession.WhenAnyValue(x => x.License)
            .Select(DelegateCache.Instance.GetLicenseLimit)
            .Subscribe(x => concurrencyLimiter.MaximumCount = x)
            .AddTo(Anchors);

        closedTabs = new CircularBuffer<OverlayAuraProperties>(batchSize);
        systemTrigger = new ComplexAuraTrigger().AddTo(Anchors);

        var tabs = new SourceCache<IAuraTreeAura, string>(x => x.Id).AddTo(Anchors);
        tabsByPathSource = tabs;
        // A removed tab is disposed, and so is every tab left when the workspace goes away.
        tabs.Connect().DisposeMany().Subscribe().AddTo(Anchors);
        tabListByIdCache = tabs.AsObservableCache().AddTo(Anchors);
        tabListByPathCache = tabs.Connect().ChangeKeyOnChange(x => x.FullPath).AsObservableCache().AddTo(Anchors);
        aurasByIdCache = tabs.Connect().Transform(x => (IAuraViewModel) x).AsObservableCache().AddTo(Anchors);
        aurasByPathCache = aurasByIdCache.Connect().ChangeKeyOnChange(x => x.FullPath).AsObservableCache().AddTo(Anchors);
        modelsByIdCache = tabs.Connect().Filter(x => x.Model != null).Transform(x => (IAuraModel) x.Model).ChangeKey(x => x.Id).AsObservableCache().AddTo(Anchors);
        auraList = aurasByIdCache.Connect().RemoveKey().AsObservableList().AddTo(Anchors);
        auraModelList = modelsByIdCache.Connect().RemoveKey().AsObservableList().AddTo(Anchors);
        foldersByIdCache = tabSelectionTracker.FoldersById;
        foldersByPathCache = tabSelectionTracker.FoldersByPath;
        folderList = foldersByIdCache.Connect().RemoveKey().AsObservableList().AddTo(Anchors);
        auraTreeCache = foldersByIdCache.Connect().Transform(x => (IAuraItemModel) x)
            .Merge(aurasByIdCache.Connect().Transform(x => (IAuraItemModel) x))
            .ChangeKeyOnChange(x => x.FullPath)
            .TransformToTree(x => System.IO.Path.GetDirectoryName(x.FullPath))
            .AsObservableCache()
            .AddTo(Anchors);
        tabSelectionTracker.SetAurasCache(aurasByIdCache);

        undoCloseTabCommand = CommandWrapper.Create(UndoCloseTabAsync).AddTo(Anchors);
        uiLatch.WhenAnyValue(x => x.IsPaused).Subscribe(_ => RaisePropertyChanged(nameof(IsPaused))).AddTo(Anchors);
        uiLatch.WhenAnyValue(x => x.IsBusy).Subscribe(_ => RaisePropertyChanged(nameof(IsBusy))).AddTo(Anchors);
    }

    /// <summary>
    /// Creates a folder at that path, or under the next free name ("New Folder (1)") when the path
    /// is taken: the main window's new-folder command.
    /// </summary>
    public Task<IAuraFolderModel> LoadFolderAsync(string absPath)
    {
        return Task.FromResult(tabSelectionTracker.GetFolderById(absPath));
    }

    /// <summary>
    /// Processes an import request: removals, conflicts, folders, then auras.
    /// </summary>
    public Task RemoveFoldersAsync(ImportOptions options)
    {
        return Import(options);
    }

    public async Task<IAuraViewModel> CreateAura(OverlayAuraProperties proposal)
    {
        return await FindAuraAsync(proposal);
    }

    public Task<IAuraFolderModel> CreateFolderAsync(AuraFolderProperties proposal)
    {
        return GetAuraFolderAsync(proposal);
    }

    /// <summary>
    /// Duplicates an aura, an aura node or a folder node.
    /// </summary>
    public Task ExecuteAsync(object parameter)
    {
        return Duplicate(parameter);
    }

    /// <summary>
    /// Closes an aura, an aura node or a folder node.
    /// </summary>
    public Task ShowAsync(object parameter)
    {
        return CloseItemAsync(parameter);
    }

    /// <summary>
    /// Closes the aura, or else the folder, with that id; the last closed aura can be restored.
    /// </summary>
    public async Task CloseTabAsync(string itemId)
    {
        if (tabsByPathSource.Lookup(itemId).HasValue)
        {
            await ProcessAuraByIdAsync(itemId);
            return;
        }

        var folder = FoldersById.Lookup(itemId).ValueOrThrow(() => new ArgumentException($"Item with id {itemId} not found"));
        await ResolveFolderDeletion(folder);
    }

    /// <summary>
    /// Moves the aura with that id out of its folder to the top of the tree.
    /// </summary>
    public Task MoveToMainCollection(string itemId)
    {
        var tab = tabsByPathSource.Lookup(itemId).ValueOrThrow(() => new ArgumentException($"Aura with id {itemId} not found"));
        var properties = tab.Properties;
        properties.Path = null;
        tab.Properties = properties;
        return Task.CompletedTask;
    }

    /// <summary>
    /// The given auras and every aura they link to, directly or through others; the tags provider
    /// gives the ids an aura links to, and ids of auras not in the workspace are dropped.
    /// </summary>
    public IReadOnlyList<IAuraTreeAura> GetAurasByTags(Func<IAuraTreeAura, IEnumerable<string>> tagsProvider, params IAuraTreeAura[] auras)
    {
        var found = auras.Select(x => x.Id).Distinct().ToList();
        var added = found.ToArray();
        while (added.Any())
        {
            added = added
                .Select(id => TabListById.Lookup(id)).Where(x => x.HasValue)
                .SelectMany(x => tagsProvider(x.Value))
                .Where(id => TabListById.Lookup(id).HasValue && !found.Contains(id))
                .Distinct()
                .ToArray();
            found.AddRange(added);
        }

        return found.Select(id => TabListById.Lookup(id)).Where(x => x.HasValue).Select(x => x.Value).ToArray();
    }

    /// <summary>
    /// The given aura settings without nulls and without repeated ids, in order.
    /// </summary>
    public IReadOnlyList<TAura> FilterModels<TAura>(IEnumerable<TAura> auras) where TAura : AuraModelProperties
    {
        var processedIds = new HashSet<string>();
        return auras.Where(x => x != null && processedIds.Add(x.Id)).ToArray();
    }

    /// <summary>
    /// Takes one of the slots that the licence allows; disposing the result gives it back.
    /// </summary>
    public Task<IDisposable> BeginOperationAsync(CancellationToken cancellationToken)
    {
        return AcquireLockAsync(cancellationToken);
    }

    private IAuraTreeAura CreateViewModel(OverlayAuraProperties auraProperties)
    {
        return overlayTabFactory.Create(auraProperties);
    }

    /// <summary>
    /// Imports the folder's auras and sub-folders again from their settings, replacing the loaded
    /// ones.
    /// </summary>
    private async Task FetchAndImportExportableData(IAuraFolderModel folder)
    {
        var snapshot = new AuraTreeSnapshot(treeBuilder.Deserialize(folder));
        await Import(new ImportOptions(snapshot) { ConflictResolutionStrategy = ConflictResolution.ReplaceAll });
    }

    private sealed class GetDirectoriesClosure
    {
        public string ParentPath;

        public bool IsInParentFolder(IAuraFolderModel folder) => string.Equals(folder.Path, ParentPath ?? string.Empty);
    }

    private sealed class GetAurasClosure
    {
        public string ParentPath;

        public bool IsInFolder(IAuraViewModel aura) => string.Equals(aura.Path, ParentPath ?? string.Empty);
    }

    private sealed class GetTabsClosure
    {
        public string ParentPath;

        public bool IsInDirectory(IAuraTreeAura tab) => PathUtils.IsDirOrSubDir(ParentPath, tab.FullPath) && tab.FullPath != ParentPath;
    }

    private sealed class AuraLookupContext
    {
        public string Name;

        public Exception CreateNotFoundException() => new ArgumentException($"Aura with id {Name} not found");
    }

    private sealed class TabsClosingContext
    {
        public AuraSyncService Owner;
        public IAuraTreeAura[] Auras;

        public async Task ApplyAurasAsync()
        {
            foreach (var aura in Auras)
            {
                await Owner.RemoveTab(aura);
            }
        }
    }
}

internal sealed record AuraFolderEntry<TKey, TPath, TFolder>(TKey Key, TPath FullPath, TFolder Folder);

internal sealed record KeyPair<TKey, TValue>(TKey Key, TValue Value);

internal sealed record KeyIndexPair<TKey, TIndex>(TKey Key, TIndex Index);

internal sealed record TabIndexPair<TTab, TIndex>(TTab Tab, TIndex Index);

internal sealed record AuraNameTriple<TId, TName, TPath>(TId Id, TName Name, TPath Path);
