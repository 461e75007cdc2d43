/*
 * Keeps the collection of aura tabs and folders in step with import, duplicate, remove and undo
 * requests, and sends every addition through one Import pipeline. Import pauses the shared
 * modification latch, fills in or checks aura ids, applies removals, finds and resolves id
 * conflicts, adds folders, checks folder edit modes, and only then pushes new tab view models into
 * tabListSource. Removals go through RemoveTab, which moves the selection away from the tab and
 * records its properties in closedTabList, so UndoCloseTab can re-import them later.
 * ResizableSemaphore limits callers of AcquireSlot, and each caller must dispose the returned
 * handle to give its slot back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Kernel;
using LorraLia.Shared;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Models;
using LorraLia.UI.ImportExport;
using LorraLia.UI.Sync;
using Humanizer;
using PoeShared;
using PoeShared.Dialogs.Services;
using PoeShared.Logging;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.Services;
using PoeShared.UI;

namespace LorraLia.UI.Core.Services;

internal sealed partial class AuraTabsService : CloseableReactiveObject, SharedContextService, ISharedContext, IPauseController, INotifyPropertyChanged, IBusyController
{
    private static readonly IFluentLog Log = typeof(AuraTabsService).PrepareLogger();
    /// <summary>
    /// Count of auras or tabs above which Duplicate and CloseTabs ask the user to confirm; a count
    /// equal to it goes ahead without a prompt.
    /// </summary>
    private static readonly int ConfirmationThreshold;
    private static readonly int SecondaryThreshold;
    
    /// <summary>
    /// Limits how many callers hold a slot from AcquireSlot at once; each successful wait must be
    /// matched by one ReleaseSlot.
    /// </summary>
    private readonly ResizableSemaphore semaphore;
    private readonly AuraImportExporter exportService;
    private readonly FolderSyncService syncService;
    private readonly AuraTreeSerializer treeSerializer;
    private readonly IFactory<IOverlayAuraTabViewModel, OverlayAuraProperties> tabFactory;
    private readonly IAuraFolderService folderService;
    private readonly IUniqueIdGenerator uidGenerator;
    private readonly IMessageBoxService messageBox;
    /// <summary>
    /// Properties of removed tabs, newest at the back; UndoCloseTab pops from the back, so the most
    /// recently closed tab comes back first.
    /// </summary>
    private readonly CircularBuffer<OverlayAuraProperties> closedTabList;
    /// <summary>
    /// Backs IsPaused, IsBusy, Pause and Busy below; the casts need this object to implement both
    /// IPauseController and IBusyController, otherwise they throw InvalidCastException.
    /// </summary>
    private readonly IUiSharedResourceLatch modificationLatch;
    /// <summary>
    /// Main store of tab view models keyed by aura id; Import adds with AddOrUpdate, so a tab whose
    /// id is already present is replaced rather than duplicated.
    /// </summary>
    private readonly ISourceCache<AuraItemViewModel, string> tabListSource;

    public IObservableCache<AuraItemViewModel, string> TabListByPath { get; }

    public CommandWrapper UndoCloseTabCommand { get; }

    public IObservableCache<Node<IAuraItemModel, string>, string> AuraTree { get; }

    public IComplexAuraTrigger SystemTrigger { get; }
    
    public IObservableCache<AuraItemViewModel, string> TabListById { get; }
    
    public IObservableCache<IAuraViewModel, string> AurasByPath { get; }
    
    public IObservableCache<IAuraModel, string> ModelsById { get; }

    public IObservableCache<IAuraViewModel, string> AurasById { get; }

    public IObservableCache<IAuraFolderModel, string> FoldersById { get; }

    public IObservableCache<IAuraFolderModel, string> FoldersByPath { get; }

    public IObservableList<IAuraViewModel> AuraList { get; }

    public IObservableList<IAuraModel> AuraModelList { get; }

    public IObservableList<IAuraFolderModel> FolderList { get; }

    public IAuraRepository AuraRepository { get; }
    
    public bool IsPaused => ((IPauseController) modificationLatch).IsPaused;
    
    public bool IsBusy => ((IBusyController) modificationLatch).IsBusy;
    
    public IDisposable Busy() => ((IBusyController) modificationLatch).Busy();
    
    public IDisposable Pause() => ((IPauseController) modificationLatch).Pause();

    /// <summary>
    /// Assigns new ids in place on the given property objects, so later lookups by these same
    /// objects, as in AddTabs, use the new ids.
    /// </summary>
    private void GenerateMissingIds(IEnumerable<OverlayAuraProperties> auras)
    {
        foreach (var aura in auras.Where(HasInvalidId))
        {
            aura.Id = uidGenerator.Next();
        }
    }

    /// <summary>
    /// Rejects the shared Default instance by throwing instead of returning, since
    /// GenerateMissingIds would otherwise write an id into it; callers pass a copy, as AddNewTab
    /// does.
    /// </summary>
    private static bool HasInvalidId(AuraModelProperties aura)
    {
        if (ReferenceEquals(aura, OverlayAuraProperties.Default))
        {
            throw new ApplicationException("Default aura properties must not be used directly");
        }

        return !aura.HasValidId;
    }

    private bool HasClosedTabs()
    {
        return !closedTabList.IsEmpty;
    }

    public IReadOnlyList<IAuraFolderModel> GetDirectories(string path)
    {
        return FoldersByPath.Items.Where(x => PathUtils.IsParentDir(path, x.FullPath)).ToArray();
    }
    
    public IReadOnlyList<IAuraViewModel> GetAuras(string path)
    {
        return AurasByPath.Items.Where(x => PathUtils.IsParentDir(path, x.FullPath)).ToArray();
    }

    /// <summary>
    /// Folders come first in the result, then auras; both are arrays taken at call time, so later
    /// cache changes do not alter the returned list.
    /// </summary>
    public IReadOnlyList<IAuraItemModel> GetTreeItems(string path)
    {
        var directories = GetDirectories(path);
        var auras = GetAuras(path);
        
        var children = new List<IAuraItemModel>();
        children.AddRange(directories);
        children.AddRange(auras);

        return children;
    }

    private IReadOnlyList<AuraItemViewModel> GetTabsByPath(string path)
    {
        return TabListByPath.Items.Where(x => PathUtils.IsDirOrSubDir(path, x.FullPath)).ToArray();
    }

    private void ReleaseSlot()
    {
        semaphore.ReleaseOne();
    }

    private Optional<AuraItemViewModel> LookupTab(OverlayAuraProperties auraProperties)
    {
        return TabListById.Lookup(auraProperties.Id);
    }

    private Optional<IAuraFolderModel> LookupFolder(AuraFolderProperties folderProperties)
    {
        return FoldersById.Lookup(folderProperties.Id);
    }

    public async Task<IAuraViewModel> AddNewTab()
    {
        // The empty with-expression copies Default so HasInvalidId accepts it, and FixInvalidIds
        // gives the copy a new id before validation.
        var tabs = await AddTabs(new ImportOptions(new[] { OverlayAuraProperties.Default with { } }) { FixInvalidIds = true });
        // Single throws unless exactly one tab is found for the imported properties afterwards.
        return tabs.Single();
    }

    public async Task<IAuraViewModel> AddTab(OverlayAuraProperties auraProperties)
    {
        // FixInvalidIds is not set here, so properties without a valid id make Import throw
        // ArgumentException before anything changes.
        var tabs = await AddTabs(new ImportOptions(new[] { auraProperties }));
        return tabs.Single();
    }

    private async Task<IReadOnlyList<AuraItemViewModel>> AddTabs(ImportOptions parameters)
    {
        await Import(parameters);
        // Ids with no matching tab after the import are dropped without an error, so the result
        // can be shorter than the input.
        return parameters.Data.Auras.Select(LookupTab).Where(x => x.HasValue).Select(x => x.Value).ToArray();
    }

    public async Task<IAuraFolderModel> AddFolder(AuraFolderProperties folderProperties)
    {
        return folderService.AddFolder(folderProperties);
    }

    public async Task<IReadOnlyList<IAuraFolderModel>> AddFolders(ImportOptions parameters)
    {
        await Import(parameters);
        return parameters.Data.Folders.Select(LookupFolder).Where(x => x.HasValue).Select(x => x.Value).ToArray();
    }

    public async Task<IAuraFolderModel> GetOrAddFolder(string path)
    {
        return folderService.GetOrAddFolder(path);
    }

    /// <summary>
    /// The returned handle releases exactly one slot when disposed; if the wait is cancelled it
    /// throws and no slot is taken, so there is nothing to release.
    /// </summary>
    public async Task<IDisposable> AcquireSlot(CancellationToken cancellationToken)
    {
        await semaphore.WaitForSlotAsync(cancellationToken);
        return Disposable.Create(ReleaseSlot);
    }

    private async Task UndoCloseTab()
    {
        if (!HasClosedTabs())
        {
            return;
        }

        var auraProperties = closedTabList.PopBack();
        await AddTabs(new ImportOptions(new[] { auraProperties }));
        // The buffer may have just become empty, so the undo command checks again whether it can
        // run.
        UndoCloseTabCommand.RaiseCanExecuteChanged();
    }

    private async Task<AuraTreeSnapshot> ResolveConflicts(AuraTreeSnapshot properties, ConflictResolution defaultResolution)
    {
        // Ids are filled in before conflict resolution, so every aura can be compared by id.
        GenerateMissingIds(properties.Auras);
        return await exportService.ResolveConflictsAsync(properties, tabListSource, FoldersById, defaultResolution);
    }

    private async Task Import(ImportOptions parameters)
    {
        // Modifications stay paused for the whole import, including removals and confirmation
        // prompts, and resume when this method exits, even on an exception.
        using var latch = Pause();
        Log.Info(() => $"Importing {"aura".ToQuantity(parameters.Data.Auras.Count(), ShowQuantityAs.Numeric)}");
        
        if (parameters.FixInvalidIds)
        {
            Log.Debug(() => "Generating Ids for auras which do not have them");
            GenerateMissingIds(parameters.Data.Auras);
        }
        else
        {
            Log.Debug(() => "Verification of aura Ids is skipped");
        }
        
        // Runs in both branches. With FixInvalidIds it only catches the shared Default instance,
        // which makes HasInvalidId throw. Without it, any aura lacking a valid id is rejected
        // before anything is removed or added.
        var invalidIdAuras = parameters.Data.Auras.Where(HasInvalidId).ToArray();
        if (invalidIdAuras.Any())
        {
            throw new ArgumentException("Found invalid Ids in provided aura list: " + invalidIdAuras.Select(x => new {x.Id, x.Name, x.Path}).DumpToString());
        }

        // Removals run before conflict detection, so an aura removed and re-added with the same id
        // in one import does not count as a conflict.
        foreach (var auraToRemove in parameters.Data.AurasToRemove)
        {
            await RemoveTab(auraToRemove);
        }

        foreach (var folderId in parameters.Data.FoldersToRemove)
        {
            await RemoveFolder(folderId);
        }
        
        Log.Debug(() => $"Processed removals, importing {"aura".ToQuantity(parameters.Data.Auras.Count(), ShowQuantityAs.Numeric)}");

        // Conflicts are checked against the tabs and folders that remain after the removals above.
        var conflicts = exportService.FindConflicts(tabListSource.Items, FolderList.Items, parameters.Data.Auras, parameters.Data.Folders).ToArray();
        AuraTreeSnapshot resolvedData;
        if (conflicts.Any())
        {
            Log.Warn($"Some auras have conflicting ids with already present auras, strategy: {parameters.ConflictResolutionStrategy}, conflicts: {conflicts.DumpToTable("Conflicts")}");
            // With no strategy the import fails here, after the removals above have already been
            // applied.
            if (parameters.ConflictResolutionStrategy == ConflictResolution.Undefined)
            {
                throw new NotSupportedException("Id conflicts associated with auras " + conflicts.DumpToString());
            }
            
            Log.Debug($"Resolving {conflicts.Length} conflicts, strategy: {parameters.ConflictResolutionStrategy}");
            resolvedData = await exportService.ResolveConflictsAsync(parameters.Data, tabListSource, FoldersById, parameters.ConflictResolutionStrategy);
        }
        else
        {
            resolvedData = parameters.Data;
        }

        // Folders are added before the aura permission check below, which looks up folders by aura
        // path.
        if (resolvedData.Folders.Any())
        {
            Log.Info(() => $"Adding {"folder".ToQuantity(resolvedData.Folders.Count(), ShowQuantityAs.Numeric)}");
            folderService.AddFolders(new FolderImportRequest(resolvedData.Folders) {IgnorePermissionChecks = parameters.IgnorePermissionChecks});
        }

        if (resolvedData.Auras.Any())
        {
            // A folder blocks the import when either its EditMode or its EffectiveEditMode differs
            // from Default; auras whose path has no folder pass. Sorting by depth only changes the
            // order of the report.
            if (parameters.IgnorePermissionChecks == false)
            {
                Log.Debug(() => "Checking whether target folders allow modifications");
                var folderQuery = resolvedData.Auras.Select(x => new
                {
                    x.Id, 
                    x.FullPath, 
                    Folder = folderService.FindFolder(x.Path)
                }).Where(x => x.Folder != null).Where(x => x.Folder.EffectiveEditMode != AuraEditMode.Default || x.Folder.EditMode != AuraEditMode.Default).OrderBy(x => x.Folder.Depth).ToArray();
                if (folderQuery.Any())
                {
                    Log.Warn(() => $"Some auras target folders which do not allow modifications: {folderQuery.DumpToTable("Folders")}");
                    throw new InvalidOperationException("Folders do not allow modifications: " + folderQuery.Select(x => x.FullPath).DumpToString());
                }
            }
            else
            {
                Log.Debug(() => "Permission checks are disabled for import - skipping checks");
            }

            // All tab instances are built before any is added, so one failing aura adds none of
            // this batch; folders and removals applied earlier stay in effect.
            var newTabs = new List<AuraItemViewModel>();
            foreach (var x in resolvedData.Auras)
            {
                try
                {
                    var tab = CreateTabInstance(x);
                    newTabs.Add(tab);
                }
                catch (Exception e)
                {
                    Log.Warn("Failed to create aura instance for properties " + x.Name + ", data: " + x.Dump());
                    throw new InvalidStateException("Failed to create aura instance for properties " + x.Name, e);
                }
            }

            foreach (var auraTab in newTabs)
            {
                Log.Info($"Adding new tab {auraTab}, tabs count: {tabListSource.Count}");
                tabListSource.AddOrUpdate(auraTab);
                Log.Info($"Added new tab {auraTab}, tabs count: {tabListSource.Count}");
            }
        }
    }

    private async Task Duplicate(object arg)
    {
        using var timer = new BenchmarkTimer($"Duplicating {arg}", Log);
        if (arg == null)
        {
            return;
        }

        AuraTreeSnapshot snapshot;
        // Aura items are copied by serializing and then deserializing, so the copy shares no
        // objects with the source.
        if (arg is AuraTabNodeViewModel || arg is AuraItemViewModel)
        {
            Log.Info(() => $"Duplicating aura {arg}");
            snapshot = new AuraTreeSnapshot(treeSerializer.Deserialize(treeSerializer.Serialize(arg)));
        }
        else
        {
            var treeItem = arg as AuraFolderNodeViewModel;
            if (treeItem == null)
            {
                throw new NotSupportedException($"Unsupported item: {arg}, cannot duplicate");
            }

            // Only aura nodes count toward the confirmation threshold; subfolders themselves do
            // not.
            var childCount = treeItem.FindChildrenOfType<AuraTabNodeViewModel>().Count();
            Log.Debug(() => $"Duplicating folder {treeItem.FullPath} with {childCount} auras");
            // The snapshot is taken before the prompt; if the user refuses, it is discarded and
            // nothing is added.
            snapshot = new AuraTreeSnapshot(treeSerializer.Deserialize(treeSerializer.Serialize(arg)));
            if (childCount > ConfirmationThreshold)
            {
                Log.Info("Asking for confirmation before duplicating a large folder");
                var confirmation = await messageBox.ShowConfirmation("Duplicate folder", $"Folder {treeItem.FullPath} contains {"aura".ToQuantity(childCount, ShowQuantityAs.Numeric)}, do you want to duplicate it?");
                if (!confirmation)
                {
                    Log.Info("User has cancelled duplication");
                    return;
                }

                Log.Info("User has confirmed duplication");
            }
        }

        // ResolveConflicts fills missing ids and resolves clashes against the current tabs and
        // folders with CopyAll; the resolved snapshot is then imported.
        var resolvedData = await ResolveConflicts(snapshot, ConflictResolution.CopyAll);
        var tabs = await AddTabs(new ImportOptions(resolvedData));
        Log.Info("Duplicated " + "aura".ToQuantity(tabs.Count, ShowQuantityAs.Numeric));
    }

    private async Task RemoveItem(object arg)
    {
        using var timer = new BenchmarkTimer($"Removing item {arg}");
        if (arg == null)
        {
            return;
        }

        if (arg is AuraItemViewModel tab)
        {
            if (await CloseTabs(new[] { tab }))
            {
                timer.Step($"Closed {tab}");
            }
        }
        else if (arg is AuraTabNodeViewModel tabNode)
        {
            if (await CloseTabs(new[] { tabNode.Value }))
            {
                timer.Step($"Closed tab node {tabNode}");
            }
        }
        else if (arg is AuraFolderNodeViewModel folderNode)
        {
            // A synced folder gets a single generic confirmation and goes straight to
            // RemoveFolder, which removes its tabs itself; the tab-count prompt of CloseTabs does
            // not apply.
            if (syncService.SyncByFolder.TryGetValue(folderNode.Folder, out var syncState))
            {
                timer.Step($"Folder {folderNode.Folder} is synced: {syncState}");
                if (await messageBox.ShowConfirmation("Remove folder", "This folder is synchronized, do you want to remove it?"))
                {
                    await RemoveFolder(folderNode.Folder);
                }
            }
            else
            {
                var tabs = folderNode.FindChildrenOfType<AuraTabNodeViewModel>().Select(x => x.Value).ToArray();
                timer.Step($"Closing tabs of the folder, tabs count: {tabs.Length}");
                // The folder is removed only after its tabs are closed; a refused confirmation
                // leaves both in place, and an empty folder gives true and is removed directly.
                if (await CloseTabs(tabs))
                {
                    await RemoveFolder(folderNode.Folder);
                }
            }
        }
        else
        {
            throw new ArgumentOutOfRangeException($"Unsupported item: {arg}");
        }
    }

    private async Task RemoveTab(string auraId)
    {
        // An unknown id throws ArgumentException; inside Import this stops the remaining removals
        // and the import itself.
        var tab = tabListSource.Lookup(auraId).ValueOrThrow(() => new ArgumentException("Failed to find aura by id " + auraId));
        await RemoveTab(tab);
    }

    private async Task<bool> CloseTabs(AuraItemViewModel[] tabs)
    {
        // Empty input counts as success, so RemoveItem goes on to remove the folder.
        if (tabs.Length == 0)
        {
            return true;
        }

        if (tabs.Length > ConfirmationThreshold)
        {
            var confirmation = await messageBox.ShowConfirmation("Close tabs", "Are you sure you want to close " + "tab".ToQuantity(tabs.Length, ShowQuantityAs.Numeric) + "?");
            if (!confirmation)
            {
                return false;
            }
        }

        // Removal runs through Task.Run, off the calling context; permission checks stay on, so a
        // tab in a protected folder throws here.
        await Task.Run(() => RemoveTabs(tabs));
        return true;
    }

    private async Task RemoveFolder(IAuraFolderModel folder)
    {
        Log.Debug(() => $"Removing folder {folder}");
        // A protected folder needs explicit consent, and a refusal throws instead of returning, so
        // Import and RemoveItem see an InvalidOperationException.
        if (folder.EffectiveEditMode != AuraEditMode.Default)
        {
            var confirmation = await messageBox.ShowConfirmation("Remove folder", "Folder " + folder.FullPath + " is protected, do you want to remove it anyway?");
            if (!confirmation)
            {
                Log.Warn(() => $"User has refused to remove folder {folder}");
                throw new InvalidOperationException($"Folder removal {folder} was cancelled");
            }
        }

        // Synchronization is stopped after the protection prompt, so a refusal keeps it.
        var syncContext = syncService.SyncByFolder.Lookup(folder);
        if (syncContext.HasValue)
        {
            Log.Debug(() => $"Folder {folder} is synchronized, stopping synchronization");
            syncService.StopSync(folder);
            Log.Debug(() => $"Stopped synchronization of folder {folder}");
        }

        // Collects tabs matched against the folder path by PathUtils.IsDirOrSubDir before the
        // folder itself is removed.
        var tabs = GetTabsByPath(folder.FullPath);
        Log.Debug(() => $"Removing {tabs.Count} tabs of folder {folder}");
        // Per-tab checks are skipped only for a protected folder, whose removal the user has just
        // confirmed; for an unprotected folder, RemoveTab still checks each tab's folder EditMode
        // and EffectiveEditMode. Removed tabs go into closedTabList just like single closes.
        await RemoveTabs(tabs, folder.EffectiveEditMode != AuraEditMode.Default);
        // The folder entry is removed only after all its tabs; an exception from one tab leaves
        // the folder and the remaining tabs in place.
        folderService.RemoveFolder(folder.FullPath);
        Log.Debug(() => $"Removed folder {folder}");
    }

    private async Task RemoveFolder(string folderId)
    {
        Log.Debug(() => "Removing folder by id " + folderId);
        // An unknown folder id throws ArgumentException before any prompt or sync change.
        var folder = folderService.FoldersById.Lookup(folderId).ValueOrThrow(() => new ArgumentException("Failed to find folder by id " + folderId));
        await RemoveFolder(folder);
    }

    private Task RemoveTab(AuraItemViewModel tab)
    {
        return RemoveTab(tab, false);
    }

    private async Task RemoveTab(AuraItemViewModel tab, bool ignorePermissionChecks)
    {
        Guard.ArgumentNotNull(tab, nameof(tab));
        using var timer = new BenchmarkTimer($"Removing tab {tab}", Log);
        using var busy = Busy();
        
        Log.Debug(() => $"Removing tab {tab}");
        // Tabs without a parent folder are never permission-checked.
        if (!ignorePermissionChecks && tab.ParentFolder != null)
        {
            if (tab.ParentFolder.EffectiveEditMode != AuraEditMode.Default || tab.ParentFolder.EditMode != AuraEditMode.Default)
            {
                Log.Warn(() => $"Folder {tab.ParentFolder} does not allow removal of tab {tab}");
                throw new InvalidOperationException($"Folder {tab.ParentFolder} is protected");
            }
        }

        // Selection stays within the same parent folder and follows TabListByPath order; it must
        // move before removal so that no removed tab stays selected.
        if (tab.IsSelected)
        {
            Log.Debug(() => $"Tab {tab} is selected, moving selection");
            var auraIndex = TabListByPath.Items.Where(x => x.ParentFolder == tab.ParentFolder).Select((item, idx) => new {item, idx}).ToArray();
            var selectedAura = auraIndex.FirstOrDefault(x => x.item == tab);
            if (selectedAura != null)
            {
                Log.Debug(() => $"Selected tab index: {selectedAura.idx}, tabs in folder: {auraIndex.Length}");
                // From the first tab the selection goes to the next one, otherwise to the previous
                // one. With tabs A, B, C: removing selected A selects B, removing B selects A,
                // removing C selects B. A lone tab has no neighbour, so its folder is selected.
                var movedTo = selectedAura.idx == 0 ? auraIndex.FirstOrDefault(x => x.idx > selectedAura.idx) : auraIndex.LastOrDefault(x => x.idx < selectedAura.idx);
                if (movedTo == null)
                {
                    if (tab.ParentFolder != null)
                    {
                        Log.Debug(() => "Moving selection to associated folder");
                        tab.IsSelected = false;
                        tab.ParentFolder.IsSelected = true;
                    }
                    else
                    {
                        Log.Warn($"Failed to find a tab to move selection to from {tab}");
                    }
                }
                else
                {
                    Log.Debug(() => $"Moving selection to another tab {movedTo.item}");
                    tab.IsSelected = false;
                    movedTo.item.IsSelected = true;
                }
            }
            else
            {
                Log.Warn("Failed to find tab in list: " + auraIndex.DumpToTable("Tabs"));
            }
        }

        // Properties are saved only after the removal succeeds, so a permission failure leaves
        // nothing to undo.
        tabListSource.Remove(tab);
        timer.Step($"Removed tab, tabs count: {tabListSource.Count}");
        closedTabList.PushBack(tab.Properties);
    }

    private Task RemoveTabs(IReadOnlyList<AuraItemViewModel> tabs)
    {
        return RemoveTabs(tabs, false);
    }

    private async Task RemoveTabs(IReadOnlyList<AuraItemViewModel> tabs, bool ignorePermissionChecks)
    {
        using var busy = Busy();
        Log.Debug(() => $"Removing {tabs.Count} tabs");
        // Tabs are removed one at a time; the first exception stops the loop, and tabs already
        // removed stay removed.
        foreach (var tab in tabs)
        {
            await RemoveTab(tab, ignorePermissionChecks);
        }
    }

    private sealed partial class ResizableSemaphore : DisposableReactiveObject
    {
        private readonly CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Wraps a SemaphoreSlim whose slot count can be raised at once and lowered later; the same
        /// object is also the monitor for lock, Pulse and PulseAll.
        /// </summary>
        private readonly SemaphoreSlim semaphore;
        private readonly Thread workerThread;
        /// <summary>
        /// Slots owed back after MaximumCount was lowered; it grows by the size of each decrease.
        /// </summary>
        private int pendingReleaseCount;
        private int maximumCount;

        public int CurrentCount => semaphore.CurrentCount;

        public int MaximumCount
        {
            get => maximumCount;
            set
            {
                // An unchanged value skips the lock and raises no notification.
                if (maximumCount == value)
                {
                    return;
                }

                lock (semaphore)
                {
                    // Example: going from 4 to 6 releases 2 slots at once; going from 6 to 3
                    // leaves the semaphore as it is and adds 3 to pendingReleaseCount, so slots
                    // already held are not taken back.
                    var delta = value - maximumCount;
                    maximumCount = value;
                    RaisePropertyChanged(nameof(MaximumCount));
                    if (delta > 0)
                    {
                        semaphore.Release(delta);
                    }
                    else
                    {
                        pendingReleaseCount -= delta;
                    }

                    // Wakes one thread waiting on the semaphore's monitor after either kind of
                    // change.
                    Monitor.Pulse(semaphore);
                }
            }
        }

        public int ReleaseOne()
        {
            // Returns the count before the release, as SemaphoreSlim.Release does.
            return semaphore.Release();
        }

        public int ReleaseCount(int releaseCount)
        {
            return semaphore.Release(releaseCount);
        }

        public Task WaitForSlotAsync(CancellationToken cancellationToken)
        {
            // A cancelled token ends the wait with OperationCanceledException and takes no slot.
            return semaphore.WaitAsync(cancellationToken);
        }

        private void PulseAll()
        {
            lock (semaphore)
            {
                Monitor.PulseAll(semaphore);
            }
        }

        private void CancelAndPulse()
        {
            // Cancellation is signalled before waiters are woken, so a thread woken by PulseAll
            // already sees the token as cancelled.
            cancellationTokenSource.Cancel();
            PulseAll();
        }
    }
}
