/*
 * Keeps the set of open overlay aura tabs in a cache keyed by id, and handles bringing tabs in and
 * taking them out. Data dropped or pasted from the tree is turned into aura properties.
 * PrepareForImport gives it ids and settles clashes with open tabs, either automatically or by
 * asking the user. AddTabs then builds and registers the tabs while the UI latch is paused. Closed
 * tabs go into a bounded history so the newest can be reopened. A nested limiter hands out slots
 * through AcquireSlot, and its capacity can change while slots are held.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using LorraLia.UI.AuraTree.Services;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.ViewModels;
using LorraLia.UI.MainWindow.Models;
using LorraLia.UI.MainWindow.Services;
using LorraLia.UI.MainWindow.ViewModels;
using Humanizer;
using log4net;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI;

namespace LorraLia.UI.Core.Services
{
    internal sealed partial class OverlayAuraTabManager : CloseableReactiveObject, IAuraTabManager, ISharedContext, IPauseController
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(OverlayAuraTabManager));
        /// <summary>
        /// Directory size above which a copy by drop asks the user for confirmation first.
        /// </summary>
        private static readonly int MaxAurasWithoutConfirmation;
        private static readonly int MaxHistorySize;
        private static readonly ConflictChoiceViewModel[] ConflictChoices;

        /// <summary>
        /// Bounded history of closed tab properties; PopBack returns the most recently pushed entry
        /// for undo.
        /// </summary>
        private readonly CircularBuffer<OverlayAuraProperties> tabCloseHistory;
        private readonly IUiSharedResourceLatch uiLatch;
        private readonly AuraTreeService auraTreeService;
        private readonly DialogService dialogService;
        private readonly AuraModelMapper auraModelMapper;
        private readonly IUniqueIdGenerator uniqueIdGenerator;
        private readonly IFactory<IOverlayAuraTabViewModel, OverlayAuraProperties> tabFactory;
        /// <summary>
        /// Single source of truth for open tabs, keyed by aura id; conflict detection and link
        /// lookup both read it.
        /// </summary>
        private readonly SourceCache<OverlayAuraTabViewModel, string> tabById;

        /// <summary>
        /// Caps how many callers can hold a slot at once; see AcquireSlot and UpdateMaximumCount.
        /// </summary>
        private readonly ConcurrencyLimiter concurrencyLimiter;

        private readonly CommandWrapper undoCloseTabCommand;
        private readonly CommandWrapper closeTabCommand;
        private readonly CommandWrapper duplicateTabCommand;
        private readonly IComplexAuraTrigger systemTrigger;
        private readonly IObservableCache<OverlayAuraTabViewModel, string> tabListById;
        private readonly IObservableCache<IAuraViewModel, string> aurasById;
        private readonly ReadOnlyObservableCollection<IAuraViewModel> auraList;

        public CommandWrapper UndoCloseTabCommand => undoCloseTabCommand;

        public CommandWrapper CloseTabCommand => closeTabCommand;

        public CommandWrapper DuplicateTabCommand => duplicateTabCommand;

        /// <summary>
        /// If the token is cancelled while waiting, SemaphoreSlim.Wait throws before a slot is
        /// taken, so there is nothing to release; otherwise the returned disposable releases the
        /// slot through ReleaseSlot, and Rx runs that action only once even if disposed twice.
        /// </summary>
        public IDisposable AcquireSlot(CancellationToken cancellationToken)
        {
            concurrencyLimiter.WaitForSlotCancellable(cancellationToken);
            return Disposable.Create(ReleaseSlot);
        }

        public IDisposable Pause() => uiLatch.Pause();

        public IComplexAuraTrigger SystemTrigger => systemTrigger;

        public IObservableCache<OverlayAuraTabViewModel, string> TabListById => tabListById;

        public IObservableCache<IAuraViewModel, string> AurasById => aurasById;

        public ReadOnlyObservableCollection<IAuraViewModel> AuraList => auraList;

        public OverlayAuraTabViewModel[] OpenTabs(bool assignMissingIds, params OverlayAuraProperties[] toAdd)
        {
            // The params array is copied into a list because AssignIds and the later steps work on
            // a List.
            return AddTabs(assignMissingIds, new List<OverlayAuraProperties>(toAdd));
        }

        public bool IsPaused => uiLatch.IsPaused;

        /// <summary>
        /// Walks linked auras breadth-first, starting from the given overlays, and returns each
        /// distinct aura once, keyed by Id. Only links found in trigger properties are followed,
        /// and only to auras that are currently open in tabById. For example, if A triggers on B
        /// and B triggers on A, the result is [A, B] and the walk still ends.
        /// </summary>
        public OverlayAuraProperties[] CollectAurasWithLinks(IEnumerable<OverlayAuraProperties> overlays)
        {
            var seenTabs = new Dictionary<string, OverlayAuraProperties>();
            var overlaysToWalk = new Queue<OverlayAuraProperties>(overlays);
            while (overlaysToWalk.Any() && overlaysToWalk.Dequeue() is { } overlay)
            {
                // The first occurrence of an id wins, which also stops cycles between linked
                // auras.
                if (seenTabs.ContainsKey(overlay.Id))
                {
                    continue;
                }

                seenTabs[overlay.Id] = overlay;
                // Links to ids that have no open tab are dropped silently instead of failing.
                overlay.TriggerProperties.Select(x => x.Value)
                    .OfType<IHasLinkedAuras>()
                    .SelectMany(x => x.LinkedAuraIds)
                    .ToArray()
                    .Select(tabById.Lookup)
                    .Where(x => x.HasValue)
                    .Select(x => x.Value)
                    .Select(x => ((IAuraModel<OverlayAuraProperties>) x).Properties)
                    .ForEach(x => overlaysToWalk.Enqueue(x));
            }
            return seenTabs.Values.ToArray();
        }

        public async Task<OverlayAuraProperties[]> PrepareForImport(IEnumerable<OverlayAuraProperties> requestedProperties, ConflictResolution forceConflictResolution)
        {
            // The incoming sequence is copied, so ResolveEachConflict can remove skipped entries
            // without touching the caller's collection. The property objects themselves are shared
            // and get their Id and Name changed in place.
            var toAddOrUpdate = new List<OverlayAuraProperties>(requestedProperties);
            toAddOrUpdate = AssignIds(toAddOrUpdate);
            toAddOrUpdate = await ResolveConflicts(toAddOrUpdate, forceConflictResolution);
            return toAddOrUpdate.ToArray();
        }

        /// <summary>
        /// Adds tabs on an all-or-nothing basis. Id clashes and missing ids are checked up front,
        /// and every tab is built before any is added to the cache, so a failing CreateTab leaves
        /// tabById unchanged. The ids in the properties must already be resolved against the open
        /// tabs; otherwise an ArgumentException is thrown.
        /// </summary>
        private OverlayAuraTabViewModel[] AddTabs(bool assignMissingIds, List<OverlayAuraProperties> requestedProperties)
        {
            // Both the pause and the rent are held until the method returns, so the UI latch stays
            // engaged across the whole batch insert.
            using var pause = Pause();
            using var rent = uiLatch.Rent();
            if (assignMissingIds)
            {
                // Without this step, properties with invalid ids reach the check below and cause
                // the whole call to be rejected.
                requestedProperties = AssignIds(requestedProperties);
            }

            // Only clashes with tabs that are already open are detected; two incoming properties
            // with the same id are not compared with each other here.
            var conflicts = FindConflicts(tabById.Items, requestedProperties).ToArray();
            if (conflicts.Any())
            {
                throw new ArgumentException("Tabs with the same id already exist: " + conflicts
                    .Select(x => new { x.auraProperties.Id, x.auraProperties.Name, ((IAuraViewModel) x.existingAura).FullPath })
                    .DumpToString());
            }

            var propertiesWithMissingId = requestedProperties.Where(IsEmptyId).ToArray();
            if (propertiesWithMissingId.Any())
            {
                throw new ArgumentException("Tabs without a valid id: " + propertiesWithMissingId
                    .Select(x => new { x.Id, x.Name, x.Path })
                    .DumpToString());
            }

            var tabs = new List<OverlayAuraTabViewModel>();
            foreach (var props in requestedProperties)
            {
                try
                {
                    var tab = CreateTab(props);
                    tabs.Add(tab);
                }
                catch (Exception e)
                {
                    Log.Warn($"Failed to create tab {props.Name}, properties: {props.DumpToTextRaw()}");
                    throw new ApplicationException($"Failed to create tab {props.Name}", e);
                }
            }

            // Insertion is a separate loop so that cache subscribers see no tabs until every tab
            // has been created.
            foreach (var tab in tabs)
            {
                Log.Debug($"Adding tab {tab}, tabs count: {tabById.Count}");
                tabById.AddOrUpdate(tab);
            }

            return tabs.ToArray();
        }

        /// <summary>
        /// Mutates the given properties in place and returns the same list, giving a fresh
        /// generated id to each one whose id is not valid.
        /// </summary>
        private List<OverlayAuraProperties> AssignIds(List<OverlayAuraProperties> overlayProperties)
        {
            foreach (var props in overlayProperties.Where(IsEmptyId))
            {
                props.Id = uniqueIdGenerator.Next();
            }

            return overlayProperties;
        }

        private static bool IsEmptyId(AuraModelProperties x)
        {
            // The shared default instance must never reach id assignment, because changing its Id
            // would change every use of that default.
            if (ReferenceEquals(x, OverlayAuraProperties.Default))
            {
                throw new ApplicationException("Should not be called with default prop instance");
            }
            return x.IsValidId == false;
        }

        /// <summary>
        /// Lazy pairing of each incoming property with the first open tab that has the same Id.
        /// Properties without a clash are left out, so an empty result means no conflicts. Each
        /// evaluation reads the tabs as they are at that moment.
        /// </summary>
        private static IEnumerable<(OverlayAuraProperties auraProperties, OverlayAuraTabViewModel existingAura)> FindConflicts(
            IEnumerable<OverlayAuraTabViewModel> tabs,
            IEnumerable<OverlayAuraProperties> toAddOrUpdate)
        {
            return from auraProperties in toAddOrUpdate
                let existingAura = tabs.FirstOrDefault(x => ((IAuraViewModel) x).Id == auraProperties.Id)
                where existingAura != null
                select (auraProperties, existingAura);
        }

        private async Task<List<OverlayAuraProperties>> ResolveConflicts(List<OverlayAuraProperties> toAddOrUpdate, ConflictResolution forceConflictResolution)
        {
            // Only the bulk options can be forced, because a single Skip, Overwrite or Rename has
            // no defined meaning for later conflicts.
            if (forceConflictResolution != ConflictResolution.Unset &&
                forceConflictResolution is not (ConflictResolution.SkipAll or ConflictResolution.OverwriteAll or ConflictResolution.RenameAll))
            {
                throw new ArgumentOutOfRangeException(nameof(forceConflictResolution), forceConflictResolution, "Only resolutions applied to all conflicts are supported");
            }

            return await ResolveEachConflict(toAddOrUpdate, async (withConflict, existingAura) =>
            {
                if (forceConflictResolution != ConflictResolution.Unset)
                {
                    return forceConflictResolution;
                }

                // Shown once per conflict until the user picks one of the bulk options.
                var result = await dialogService.ShowChoiceDialog(
                    "Did you mean to add a new Aura or just update the existing one?",
                    $"There is already a Tab with same name ({withConflict.FullPath}) existing at {((IAuraViewModel) existingAura).FullPath}\n\nWant to edit the existing one?",
                    "",
                    true,
                    ConflictChoices);
                // The chosen item's value is taken to be a ConflictResolution.
                return (ConflictResolution) result.Item1.Value;
            }, forceConflictResolution);
        }

        /// <summary>
        /// Handles one conflict per loop pass. FindConflicts is run again each time, because every
        /// resolution changes the state: Overwrite removes the open tab, Rename gives the incoming
        /// aura a new id, and Skip drops it from the list. Each pass therefore removes the conflict
        /// it just handled, and the loop ends when none remain.
        /// </summary>
        private async Task<List<OverlayAuraProperties>> ResolveEachConflict(
            List<OverlayAuraProperties> toAddOrUpdate,
            Func<OverlayAuraProperties, OverlayAuraTabViewModel, Task<ConflictResolution>> resolver,
            ConflictResolution forceConflictResolution)
        {
            while (true)
            {
                var (overlayAuraProperties, existingAura) = FindConflicts(tabById.Items, toAddOrUpdate).FirstOrDefault();
                // FirstOrDefault on an empty sequence yields a tuple of two nulls, which signals
                // that no conflicts are left.
                if (overlayAuraProperties == null && existingAura == null)
                {
                    break;
                }

                ConflictResolution conflictResolution;
                if (forceConflictResolution != ConflictResolution.Unset)
                {
                    conflictResolution = forceConflictResolution;
                }
                else
                {
                    conflictResolution = await resolver(overlayAuraProperties, existingAura);
                }

                // Picking a bulk option on one conflict makes it the forced choice, so the user is
                // not asked again for the remaining conflicts.
                if (conflictResolution is ConflictResolution.SkipAll or ConflictResolution.OverwriteAll or ConflictResolution.RenameAll)
                {
                    Log.Debug($"Conflict resolution selected - {conflictResolution}");
                    forceConflictResolution = conflictResolution;
                }

                switch (conflictResolution)
                {
                    case ConflictResolution.Overwrite or ConflictResolution.OverwriteAll:
                        Log.Debug($"Existing tab to be overwritten - {existingAura}");
                        // The existing tab is taken out of the cache right away, during
                        // preparation. The incoming properties keep the freed id so AddTabs can
                        // insert them later.
                        tabById.Remove(existingAura);
                        break;
                    case ConflictResolution.Rename or ConflictResolution.RenameAll:
                    {
                        var oldId = overlayAuraProperties.Id;
                        var oldName = overlayAuraProperties.Name;
                        var newId = uniqueIdGenerator.Next();
                        // The name gets " Copy" appended only when both have the same full path.
                        // For example, an existing "Group/Timer" and an incoming "Group/Timer"
                        // give "Timer Copy", while an incoming "Other/Timer" keeps its name
                        // "Timer".
                        var newName = string.Equals(((IAuraViewModel) existingAura).FullPath, overlayAuraProperties.FullPath)
                            ? AppendCopySuffix(oldName)
                            : oldName;
                        Log.Debug($"Renaming aura {overlayAuraProperties.Name}, id: {oldId} => {newName}, id: {newId}");
                        overlayAuraProperties.Name = newName;

                        overlayAuraProperties.Id = newId;
                        // Every trigger, action and core in the batch that links to the old id is
                        // redirected to the new id, so links inside the imported set still point
                        // at the renamed aura. Links held by auras that are already open are not
                        // touched.
                        var linkedAuras = toAddOrUpdate.SelectMany(x => x.TriggerProperties.Concat(x.OnEnterActionProperties).Concat(x.WhileActiveActionProperties).Concat(x.OnExitActionProperties).Concat(x.CoresProperties)).Select(x => x.Value).OfType<IHasLinkedAuras>().Where(x => x.LinkedAuraIds.Contains(oldId)).ToArray();
                        for (var i = 0; i < linkedAuras.Length; i++)
                        {
                            linkedAuras[i].LinkedAuraIds.Replace(oldId, newId);
                        }
                        break;
                    }
                    case ConflictResolution.Skip or ConflictResolution.SkipAll:
                        Log.Debug($"Keeping existing tab {((IAuraViewModel) existingAura).FullPath}, skipping {overlayAuraProperties.Name}");
                        // The incoming entry is removed, so FindConflicts no longer reports it and
                        // the open tab stays as it is.
                        toAddOrUpdate.Remove(overlayAuraProperties);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException($"Invalid ConflictResolutionStrategy", conflictResolution, $"Does not support selected strategy");
                }
            }
            return toAddOrUpdate;
        }

        private bool CanDropOrPaste(object dragInfo) =>
            dragInfo is OverlayAuraTabViewModel || dragInfo is ITreeViewItemViewModel;

        /// <summary>
        /// Tells the undo command whether it is available, based on whether any closed tab is left
        /// in history.
        /// </summary>
        private bool CanUndoCloseTab() => tabCloseHistory.IsEmpty == false;

        private void UndoCloseTab()
        {
            if (!CanUndoCloseTab())
            {
                return;
            }

            // Reopening keeps the stored id (assignMissingIds is false), so if another tab has
            // taken that id in the meantime, AddTabs throws and the popped entry is not put back.
            var closedTab = tabCloseHistory.PopBack();
            OpenTabs(false, closedTab);
            // This call is needed so the command becomes disabled once the history is empty.
            UndoCloseTabCommand.RaiseCanExecuteChanged();
        }

        private bool CanRemove(object item) =>
            item is OverlayAuraTabViewModel || item is ITreeViewItemViewModel;

        private static string AppendCopySuffix(string name)
        {
            return name + " Copy";
        }

        /// <summary>
        /// Only the second value of the pair is used, as the new slot capacity.
        /// </summary>
        private void UpdateMaximumCount((int, int) limits)
        {
            concurrencyLimiter.MaximumCount = limits.Item2;
        }

        private void ReleaseSlot()
        {
            concurrencyLimiter.ReleaseOne();
        }

        /// <summary>
        /// Copies dropped tabs, tree auras or whole directories as new auras. Every imported aura
        /// is forced through RenameAll, so any id clash gets a fresh id instead of replacing an
        /// open tab.
        /// </summary>
        private async Task HandleDrop(object data)
        {
            if (!CanDropOrPaste(data))
            {
                return;
            }

            var auras = auraModelMapper.ToOverlayProperties(auraModelMapper.ExtractModels(data));
            if (data is EyeAuraTreeViewItemViewModel || data is OverlayAuraTabViewModel)
            {
                Log.Debug($"Copying aura {data}");
            }
            else if (data is EyeDirectoryTreeViewItemViewModel directory)
            {
                var auraCount = directory.FindChildrenOfType<EyeAuraTreeViewItemViewModel>().Count();
                Log.Debug($"Copying directory {directory.Path} with {auraCount} auras");
                // Directories with at most MaxAurasWithoutConfirmation auras are copied without
                // asking; a declined prompt aborts the copy before anything is imported.
                if (auraCount > MaxAurasWithoutConfirmation)
                {
                    Log.Debug("Asking for confirmation");
                    if (!await dialogService.ShowConfirmation(
                            "Copy directory",
                            $"Directory {directory.Path} contains {"aura".ToQuantity(auraCount, ShowQuantityAs.Numeric)}, copy it?"))
                    {
                        Log.Debug("Copying cancelled");
                        return;
                    }
                    Log.Debug("Copying confirmed");
                }

                var sourcePath = directory.Path;
                // Auras under the source directory are moved to a sibling directory whose name has
                // " Copy" appended.
                var targetDirectory = auraTreeService.GetOrAddDirectory(AppendCopySuffix(sourcePath));
                foreach (var aura in auras)
                {
                    if (aura.Path != null && aura.Path.StartsWith(sourcePath))
                    {
                        // The path prefix is swapped and the rest kept. For example, with
                        // sourcePath "Raid" and aura path "Raid/Boss/Timer", the target is "Raid
                        // Copy" and the new path is "Raid Copy/Boss/Timer".
                        aura.Path = targetDirectory.Path + aura.Path.Substring(sourcePath.Length);
                    }
                }
            }

            var prepared = await PrepareForImport(auras, ConflictResolution.RenameAll);
            // Ids were already assigned by PrepareForImport, so OpenTabs does not need to assign
            // any.
            var tabs = OpenTabs(false, prepared);
            var firstTab = tabs.FirstOrDefault();
            // The first tab opened is selected in the tree; if every aura was skipped, the
            // selection is left alone.
            if (firstTab != null)
            {
                auraTreeService.SelectedValue = firstTab;
            }
        }

        /// <summary>
        /// Removes a tab, a tree aura or a directory. Directories that contain auras are removed
        /// only after the user confirms. A directory is detached from the tree by clearing its
        /// Parent, and only after its auras are closed.
        /// </summary>
        private async Task RemoveItem(object item)
        {
            using var benchmark = new BenchmarkTimer($"Removing {item}", default(ILog), nameof(RemoveItem));
            if (!CanRemove(item))
            {
                return;
            }

            switch (item)
            {
                case OverlayAuraTabViewModel tab:
                    CloseTab(tab);
                    benchmark.Step($"Closed tab {tab}");
                    break;
                case EyeAuraTreeViewItemViewModel treeItem:
                    CloseTab(treeItem.Value);
                    benchmark.Step($"Closed tree item {treeItem}");
                    break;
                case EyeDirectoryTreeViewItemViewModel directory:
                {
                    var tabs = directory.FindChildrenOfType<EyeAuraTreeViewItemViewModel>().Select(x => x.Value).ToArray();
                    benchmark.Step($"Found {tabs.Length} tabs in directory");
                    // Declining the prompt leaves both the tabs and the directory in place; an
                    // empty directory is detached without asking.
                    if (tabs.Any())
                    {
                        if (await dialogService.ShowConfirmation(
                                "Delete directory",
                                $"Directory {directory.Path} contains {"aura".ToQuantity(tabs.Length, ShowQuantityAs.Numeric)}, delete it?"))
                        {
                            foreach (var tab in tabs)
                            {
                                CloseTab(tab);
                                benchmark.Step($"Closed tab {tab}");
                            }
                            directory.Parent = null;
                            benchmark.Step($"Removed directory {directory}");
                        }
                    }
                    else
                    {
                        directory.Parent = null;
                    }
                    break;
                }
                default:
                    throw new ArgumentOutOfRangeException($"Unsupported item: {item}");
            }
        }

        /// <summary>
        /// Wraps a SemaphoreSlim whose capacity can be lowered while slots are held. A reduction
        /// that cannot take effect at once is recorded in pendingReduction and paid off by later
        /// releases that do not return a slot to the semaphore.
        /// </summary>
        private sealed class ConcurrencyLimiter : DisposableReactiveObject
        {
            private readonly SemaphoreSlim semaphore;
            private readonly CancellationTokenSource cancellationTokenSource;
            private int maximumCount;
            /// <summary>
            /// Number of slots still to be retired; while it is above zero, ReleaseOne does not
            /// give the slot back to the semaphore.
            /// </summary>
            private int pendingReduction;

            public int CurrentCount => semaphore.CurrentCount;

            public int MaximumCount
            {
                get => maximumCount;
                // Lowering the capacity only records a debt. For example, going from 4 to 2 sets
                // pendingReduction to 2, and the next two ReleaseOne calls are swallowed. Raising
                // the capacity first cancels outstanding debt and releases only what remains: with
                // a debt of 2, going from 2 to 5 (delta 3) absorbs 2 and releases 1 slot.
                set
                {
                    // Locking on the semaphore serializes this method with ReleaseOne, so the debt
                    // and the semaphore count change together.
                    lock (semaphore)
                    {
                        var delta = value - maximumCount;
                        maximumCount = value;
                        if (delta > 0)
                        {
                            var absorbed = Math.Min(delta, pendingReduction);
                            pendingReduction -= absorbed;
                            delta -= absorbed;
                            if (delta > 0)
                            {
                                semaphore.Release(delta);
                            }
                        }
                        else
                        {
                            pendingReduction -= delta;
                        }
                        Monitor.Pulse(semaphore);
                    }
                }
            }

            /// <summary>
            /// Returns the semaphore's count after the release, or the unchanged count when the
            /// release only paid off debt.
            /// </summary>
            public int ReleaseOne()
            {
                lock (semaphore)
                {
                    if (pendingReduction > 0)
                    {
                        pendingReduction--;
                        return semaphore.CurrentCount;
                    }
                    return semaphore.Release();
                }
            }

            public int ReleaseCount(int releaseCount)
            {
                return semaphore.Release(releaseCount);
            }

            public void WaitForSlot()
            {
                semaphore.Wait();
            }

            public void WaitForSlotCancellable(CancellationToken cancellationToken)
            {
                semaphore.Wait(cancellationToken);
            }

            private void WakeAllWaiters()
            {
                lock (semaphore)
                {
                    Monitor.PulseAll(semaphore);
                }
            }
        }
    }
}
