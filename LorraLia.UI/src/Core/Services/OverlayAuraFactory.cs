/*
 * Keeps the loaded overlay auras as a cache of tab view models looked up by aura id, and backs the
 * commands that close, duplicate and restore them. Incoming aura properties first pass through
 * PrepareAuraList, which fills missing ids and settles id clashes with loaded auras, either by a
 * fixed policy or by asking the user. They then go to AddOrUpdateAuraList, which rejects any
 * remaining clash or invalid id, builds every tab, and only then adds the tabs to the cache. That
 * step runs while the UI-thread latch is paused and rented. TraverseLinkedAuras follows
 * linked-aura ids through the same cache, and PauseSemaphore backs the barriers handed out by
 * CreatePauseBarrier.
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
    internal sealed partial class OverlayAuraFactory : CloseableReactiveObject, IOverlayAuraFactory, ISharedContext, IPauseController
    {
        private static readonly ILog Log;
        /// <summary>
        /// DuplicateItem asks for confirmation only when a folder holds more auras than this; a
        /// count equal to it proceeds without asking.
        /// </summary>
        private static readonly int ConfirmDuplicateCountThreshold;
        private static readonly int ConfirmExpandCountThreshold;
        /// <summary>
        /// Choices offered in the conflict input box; the chosen element's value is cast straight
        /// to ConflictResolution, so each value must match a member of that enum.
        /// </summary>
        private static readonly MessageBoxElement[] ConflictResolutionElements;
        
        /// <summary>
        /// CanUndoCloseTab reports true while this buffer holds any entry.
        /// </summary>
        private readonly CircularBuffer<OverlayAuraProperties> undoCloseTabStack;
        private readonly IUiSharedResourceLatch uiThreadLatch;
        private readonly IAuraTreeManager auraTreeManager;
        private readonly IMessageBoxService messageBoxService;
        private readonly IAuraSerializer auraSerializer;
        private readonly IUniqueIdGenerator uniqueIdGenerator;
        private readonly IFactory<IOverlayAuraTabViewModel, OverlayAuraProperties> overlayMediaPlayerTabFactory;
        /// <summary>
        /// The one store that conflict detection, linked-aura lookup and tab adding or removal all
        /// read or change.
        /// </summary>
        private readonly SourceCache<IEyeAuraViewModel, string> tabListSource;
        private readonly PauseSemaphore pauseSemaphore;
        private readonly CommandWrapper undoCloseTabCommand;
        private readonly CommandWrapper closeTabCommand;
        private readonly CommandWrapper duplicateTabCommand;
        private readonly IComplexAuraTrigger systemTrigger;
        private readonly IObservableCache<IEyeAuraViewModel, string> tabListByIdStorage;
        private readonly IObservableCache<IAuraViewModel, string> aurasByIdStorage;
        private readonly ReadOnlyObservableCollection<IAuraViewModel> auraListStorage;

        public CommandWrapper UndoCloseTabCommand => undoCloseTabCommand;
        public CommandWrapper CloseTabCommand => closeTabCommand;

        public CommandWrapper DuplicateTabCommand => duplicateTabCommand;

        /// <summary>
        /// Blocks until a semaphore slot is free or the token is cancelled, in which case
        /// SemaphoreSlim throws OperationCanceledException and nothing needs releasing. The
        /// returned disposable gives the slot back, and Rx runs that action once even if it is
        /// disposed twice.
        /// </summary>
        public IDisposable CreatePauseBarrier(CancellationToken cancellationToken)
        {
            pauseSemaphore.Wait(cancellationToken);
            return Disposable.Create(() => pauseSemaphore.Release());
        }

        public IDisposable Pause()
        {
            return uiThreadLatch.Pause();
        }

        public IComplexAuraTrigger SystemTrigger => systemTrigger;
        public IObservableCache<IEyeAuraViewModel, string> TabListById => tabListByIdStorage;
        public IObservableCache<IAuraViewModel, string> AurasById => aurasByIdStorage;
        public ReadOnlyObservableCollection<IAuraViewModel> AuraList => auraListStorage;

        /// <summary>
        /// Copies the array into a new list, but the property objects themselves are shared, so ids
        /// assigned here are written onto the caller's objects.
        /// </summary>
        public IEyeAuraViewModel[] AddOrUpdateAuraList(
            bool assignMissingIds,
            params OverlayAuraProperties[] auraList
        )
        {
            return AddOrUpdateAuraList(assignMissingIds, new List<OverlayAuraProperties>(auraList));
        }

        public bool IsPaused => uiThreadLatch.IsPaused;
        
        /// <summary>
        /// Breadth-first walk over link ids, with each id kept once. For example, if A links B and
        /// B links A and C, the result holds A, B and C. Links resolve only through loaded tabs, so
        /// ids that are not loaded are dropped, and the objects followed are the loaded tabs'
        /// Properties rather than the caller's. A null entry ends the walk and returns what was
        /// gathered so far.
        /// </summary>
        public OverlayAuraProperties[] TraverseLinkedAuras(IEnumerable<OverlayAuraProperties> initialSet)
        {
            var finalSet = new Dictionary<string, OverlayAuraProperties>();
            var processingQueue = new Queue<OverlayAuraProperties>(initialSet);
            while (processingQueue.Any())
            {
                var aura = processingQueue.Dequeue();
                if (aura == null)
                {
                    break;
                }

                if (finalSet.ContainsKey(aura.Id))
                {
                    continue;
                }

                finalSet[aura.Id] = aura;

                // ToArray collects the ids before lookup, so each cache lookup happens while the
                // queue is being filled.
                aura.TriggerProperties
                    .Select(x => x.Value)
                    .OfType<IHasLinkedAuras>()
                    .SelectMany(x => x.LinkedAuraIds)
                    .ToArray()
                    .Select(x => tabListSource.Lookup(x))
                    .Where(x => x.HasValue)
                    .Select(x => x.Value)
                    .Select(x => x.Properties)
                    .ForEach(processingQueue.Enqueue);
            }

            return finalSet.Values.ToArray();
        }

        /// <summary>
        /// Steps run in a fixed order: assign ids, reject clashes with loaded tabs, reject invalid
        /// ids, create every tab, then add them. Because creation finishes before any add, a
        /// failing aura leaves the cache as it was. The latch pause and rental last for the whole
        /// call.
        /// </summary>
        private IEyeAuraViewModel[] AddOrUpdateAuraList(
            bool assignMissingIds,
            List<OverlayAuraProperties> auraList
        )
        {
            using (Pause())
            using (uiThreadLatch.Rent())
            {
                if (assignMissingIds)
                {
                    auraList = AssignUniqueIds(auraList);
                }

                // This check throws rather than resolving clashes; callers are expected to run
                // PrepareAuraList first, as DuplicateItem does.
                var conflicts = Join(tabListSource.Items, auraList).ToArray();
                if (conflicts.Any())
                {
                    throw new ArgumentException("Auras with the same ids are already loaded: " + conflicts.Select(x => new { x.auraProperties.Id, x.auraProperties.Name, x.existingAura.FullPath }).DumpToString());
                }

                // With assignMissingIds false, any aura still lacking a valid id fails here.
                var aurasWithInvalidIds = auraList.Where(IsInvalidId).ToArray();
                if (aurasWithInvalidIds.Any())
                {
                    throw new ArgumentException("Some auras have invalid ids: " + aurasWithInvalidIds.Select(x => new { x.Id, x.Name, x.Path }).DumpToString());
                }

                var newTabs = new List<IEyeAuraViewModel>();
                foreach (var aura in auraList)
                {
                    try
                    {
                        var newAura = CreateTab(aura);
                        newTabs.Add(newAura);
                    }
                    catch (Exception e)
                    {
                        // Logs the raw dump, then wraps the error with the aura name; auras after
                        // this one are not created.
                        Log.Warn($"Failed to load aura: {aura.Name}, dump: {aura.DumpToTextRaw()}");
                        throw new ApplicationException($"Failed to load aura: {aura.Name}", e);
                    }
                }

                foreach (var tab in newTabs)
                {
                    Log.Debug($"Adding new tab: {tab}, cache has {tabListSource.Count} already...");
                    tabListSource.AddOrUpdate(tab);
                }

                return newTabs.ToArray();
            }
        }
        
        /// <summary>
        /// Changes ids in place and returns the same list instance.
        /// </summary>
        private List<OverlayAuraProperties> AssignUniqueIds(List<OverlayAuraProperties> auraList)
        {
            foreach (var aura in auraList.Where(IsInvalidId))
            {
                aura.Id = uniqueIdGenerator.Next();
            }

            return auraList;
        }

        /// <summary>
        /// The shared Default instance makes this throw instead of answering, so a list that
        /// contains it fails both here and in AssignUniqueIds.
        /// </summary>
        private static bool IsInvalidId(AuraModelProperties properties)
        {
            if (ReferenceEquals(properties, OverlayAuraProperties.Default))
            {
                throw new ApplicationException("Default aura properties must not be used directly");
            }

            return properties.IsValidId == false;
        }
        
        /// <summary>
        /// Pairs each incoming aura with the first loaded tab that has the same Id and drops
        /// unmatched ones. The query is deferred, so it reads the tabs at the moment it is
        /// enumerated; callers enumerate it right away.
        /// </summary>
        private static IEnumerable<(OverlayAuraProperties auraProperties, IEyeAuraViewModel existingAura)> Join(IEnumerable<IEyeAuraViewModel> tabsSet, IEnumerable<OverlayAuraProperties> auraList)
        {
            return auraList.Select(auraProperties => new { auraProperties, existingAura = tabsSet.FirstOrDefault(x => x.Id == auraProperties.Id) })
                .Where(x => x.existingAura != null)
                .Select(x => (x.auraProperties, x.existingAura));
        }

        private bool IsAuraData(object item)
        {
            return item is IEyeAuraViewModel || item is ITreeViewItemViewModel;
        }

        private bool CanUndoCloseTab()
        {
            return undoCloseTabStack.IsEmpty == false;
        }

        private bool CanCloseItem(object item)
        {
            return item is IEyeAuraViewModel || item is ITreeViewItemViewModel;
        }

        /// <summary>
        /// For example, "Folder" becomes "Folder (copy)".
        /// </summary>
        private static string ToCopyName(string name)
        {
            return name + " (copy)";
        }

        /// <summary>
        /// Only the second count is used; the first is ignored.
        /// </summary>
        private void UpdateMaximumCount((int, int) counts)
        {
            pauseSemaphore.MaximumCount = counts.Item2;
        }

        /// <summary>
        /// Copies the sequence so that skipped auras leave only this list, while id and name
        /// changes still land on the caller's objects.
        /// </summary>
        public async Task<OverlayAuraProperties[]> PrepareAuraList(IEnumerable<OverlayAuraProperties> auras, ConflictResolution conflictResolution)
        {
            var auraList = new List<OverlayAuraProperties>(auras);
            auraList = AssignUniqueIds(auraList);
            auraList = await HandleAuraConflicts(auraList, conflictResolution);
            return auraList.ToArray();
        }

        private async Task<List<OverlayAuraProperties>> HandleAuraConflicts(
            List<OverlayAuraProperties> auraList,
            ConflictResolution conflictResolution)
        {
            // Only Pending or the three lasting choices are accepted here; Update, Keep and Skip
            // are single answers that come back from the user prompt.
            if (conflictResolution != ConflictResolution.Pending &&
                conflictResolution is not (ConflictResolution.Cancel or ConflictResolution.UpdateAlways or ConflictResolution.KeepBoth))
            {
                throw new ArgumentOutOfRangeException(nameof(conflictResolution), conflictResolution, "Unsupported resolution provided");
            }

            return await HandleAuraConflicts(auraList, async (auraProperties, existingAura) =>
            {
                if (conflictResolution != ConflictResolution.Pending)
                {
                    return conflictResolution;
                }

                var userResponse = await messageBoxService.ShowInputBox(
                    "Aura with this id already exists",
                    $"Aura {auraProperties.FullPath} has the same id as already loaded aura {existingAura.FullPath}.\nHow would you like to resolve the conflict?",
                    "",
                    true,
                    ConflictResolutionElements);
                // Item1 holds the picked element, and its value is read as the resolution.
                return (ConflictResolution) userResponse.Item1.Value;
            }, conflictResolution);
        }

        private async Task<List<OverlayAuraProperties>> HandleAuraConflicts(
            List<OverlayAuraProperties> auraList, 
            Func<OverlayAuraProperties, IEyeAuraViewModel, Task<ConflictResolution>> conflictHandler, 
            ConflictResolution conflictResolution)
        {
            // Each pass takes the first remaining clash and removes it: Update drops the loaded
            // tab, Keep gives the incoming aura a new id, and Skip drops the incoming aura. The
            // join is then rerun, and the loop returns once no clash is left.
            while (true) {
                var pair = Join(tabListSource.Items, auraList).FirstOrDefault();
                // FirstOrDefault on an empty sequence yields a tuple with both parts null, which
                // means no clash is left.
                if (pair.auraProperties == null && pair.existingAura == null)
                {
                    return auraList; 
                }

                var auraProperties = pair.auraProperties;
                var existingAura = pair.existingAura;
                // KeepBoth, UpdateAlways and Cancel stick, so later clashes reuse them without
                // asking. Update, Keep and Skip apply to this clash only. Cancel then acts like
                // Skip on every remaining clash and does not stop the whole list.
                var resolution = conflictResolution == ConflictResolution.Pending ? await conflictHandler(auraProperties, existingAura) : conflictResolution;
                if (resolution == ConflictResolution.KeepBoth || resolution == ConflictResolution.UpdateAlways || resolution == ConflictResolution.Cancel)
                {
                    Log.Debug($"Applying conflict resolution: {resolution}");
                    conflictResolution = resolution;
                }
                switch (resolution)
                {
                    case ConflictResolution.UpdateAlways:
                    case ConflictResolution.Update:
                    {
                        Log.Debug($"Removing existing aura with duplicate path {existingAura}");
                        // The loaded tab leaves the cache here, before the new one is added, so
                        // AddOrUpdateAuraList later finds no clash for this id.
                        tabListSource.Remove(existingAura);
                        break;
                    }
                    case ConflictResolution.KeepBoth:
                    case ConflictResolution.Keep:
                    {
                        var auraName = auraProperties.Name;
                        var auraId = auraProperties.Id;
                        
                        var newId = uniqueIdGenerator.Next();
                        // The name gets the suffix only when the full paths match. For example,
                        // "Boss" at the same path as the loaded "Boss" becomes "Boss (copy)",
                        // while a different path keeps the name.
                        var newName = string.Equals(existingAura.FullPath, auraProperties.FullPath) ? ToCopyName(auraName) : auraName;
                        Log.Debug($"Patching duplicate aura [{auraName}:{auraId}] -> [{newName}:{newId}]");
                        auraProperties.Name = newName;
                        auraProperties.Id = newId;

                        // Every aura in the incoming batch that links the old id, through its
                        // triggers, actions or cores, is pointed at the new id, so links inside
                        // the batch follow the renamed aura. Loaded auras are left untouched.
                        foreach (var hasLinkedAura in auraList
                            .SelectMany(x => x.TriggerProperties.Concat(x.OnEnterActionProperties).Concat(x.WhileActiveActionProperties).Concat(x.OnExitActionProperties).Concat(x.CoresProperties))
                            .Select(x => x.Value)
                            .OfType<IHasLinkedAuras>()
                            .Where(x => x.LinkedAuraIds.Contains(auraId))
                            .ToArray())
                        {
                            hasLinkedAura.LinkedAuraIds.Replace(auraId, newId);
                        } 
                        break;
                    }
                    case ConflictResolution.Cancel:
                    case ConflictResolution.Skip:
                    {
                        Log.Debug($"Skipping addition of new aura - existing aura is {existingAura.FullPath}, new aura: {auraProperties.Name}");
                        auraList.Remove(auraProperties);
                        break;
                    }
                    default:
                        throw new ArgumentOutOfRangeException(nameof(resolution), resolution, "Unsupported resolution provided");
                }
            }
        }

        /// <summary>
        /// Serializing and then deserializing yields separate property copies of the item. KeepBoth
        /// then gives each copy that clashes a fresh id, and a copy at an identical path a "(copy)"
        /// name. Ids are already set at that point, so AddOrUpdateAuraList is called with false.
        /// </summary>
        private async Task DuplicateItem(object item)
        {
            if (!IsAuraData(item))
            {
                return;
            }

            var auraList = auraSerializer.Deserialize(auraSerializer.Serialize(item));
            if (item is EyeAuraTreeViewItemViewModel || item is IEyeAuraViewModel)
            {
                Log.Debug($"Duplicating aura {item}");
            }
            else if (item is EyeDirectoryTreeViewItemViewModel directory)
            {
                var auraCount = directory.FindChildrenOfType<EyeAuraTreeViewItemViewModel>().Count();
                Log.Debug($"Duplicating directory {directory.Path} with {auraCount} auras");
                if (auraCount > ConfirmDuplicateCountThreshold)
                {
                    Log.Debug("Requesting confirmation of directory duplication");
                    var confirmed = await messageBoxService.ShowConfirmation(
                        "Duplicate folder",
                        $"Folder {directory.Path} contains {"aura".ToQuantity(auraCount, ShowQuantityAs.Numeric)}.\nAre you sure you want to duplicate it?");
                    if (!confirmed)
                    {
                        Log.Debug("Duplication is not confirmed by user");
                        return;
                    }

                    Log.Debug("Duplication is confirmed by user");
                }

                var sourcePath = directory.Path;
                var targetDirectory = auraTreeManager.CreateDirectory(ToCopyName(sourcePath));
                foreach (var aura in auraList)
                {
                    // Rebases by replacing the source prefix. For example, with source "A/B" and a
                    // created folder "A/B (copy)", the path "A/B/C" becomes "A/B (copy)/C".
                    if (aura.Path != null && aura.Path.StartsWith(sourcePath))
                    {
                        aura.Path = targetDirectory.Path + aura.Path.Substring(sourcePath.Length);
                    }
                }
            }

            var preparedAuras = await PrepareAuraList(auraList, ConflictResolution.KeepBoth);
            var newTabs = AddOrUpdateAuraList(false, preparedAuras);
            // The selection stays as it was when nothing was added, as for an empty folder.
            if (newTabs.Length > 0)
            {
                auraTreeManager.SelectedValue = newTabs.First();
            }
        }

        /// <summary>
        /// Each step is recorded on the benchmark timer, which is disposed when the method ends,
        /// whichever way it returns.
        /// </summary>
        private async Task CloseItem(object item)
        {
            using var benchmark = new BenchmarkTimer($"Closing item {item}", null);

            if (!CanCloseItem(item))
            {
                return;
            }

            if (item is IEyeAuraViewModel tab)
            {
                CloseTab(tab);
                benchmark.Step($"Closed tab {tab}");
            }
            else if (item is EyeAuraTreeViewItemViewModel auraItem)
            {
                CloseTab(auraItem.Value);
                benchmark.Step($"Closed tree item {auraItem}");
            }
            else if (item is EyeDirectoryTreeViewItemViewModel directory)
            {
                var tabsToClose = directory.FindChildrenOfType<EyeAuraTreeViewItemViewModel>().Select(x => x.Value).ToArray();
                benchmark.Step($"Found {tabsToClose.Length} auras to close");
                // An empty folder is detached at once without asking.
                if (!tabsToClose.Any())
                {
                    directory.Parent = null;
                    return;
                }

                // If the user declines, every tab and the folder stay as they were. If the user
                // confirms, all tabs are closed before the folder is detached from its parent.
                var confirmed = await messageBoxService.ShowConfirmation(
                    "Close folder",
                    $"Folder {directory.Path} contains {"aura".ToQuantity(tabsToClose.Length, ShowQuantityAs.Numeric)}.\nAre you sure you want to close it?");
                if (!confirmed)
                {
                    return;
                }

                foreach (var tabToClose in tabsToClose)
                {
                    CloseTab(tabToClose);
                    benchmark.Step($"Closed tab {tabToClose}");
                }

                directory.Parent = null;
                benchmark.Step($"Closed directory {directory}");
            }
            else
            {
                // Tree items that pass CanCloseItem but match none of the branches above end up
                // here.
                throw new ArgumentOutOfRangeException($"Unsupported item: {item}");
            }
        }

        /// <summary>
        /// Wraps a SemaphoreSlim. MaximumCount is stored in a plain field, while Wait and Release
        /// work on the semaphore's own count.
        /// </summary>
        private sealed class PauseSemaphore : DisposableReactiveObject
        {
            private readonly SemaphoreSlim semaphore;
            private readonly CancellationTokenSource cancellationTokenSource;
            private int maximumCount;
            private int counter;

            public int CurrentCount => semaphore.CurrentCount;

            public int MaximumCount
            {
                get => maximumCount;
                set => maximumCount = value;
            }

            public int Release()
            {
                return semaphore.Release();
            }

            /// <summary>
            /// Adds the given number of slots and returns the count from before the release, as
            /// SemaphoreSlim does.
            /// </summary>
            public int Release(int releaseCount)
            {
                return semaphore.Release(releaseCount);
            }

            public void Wait()
            {
                semaphore.Wait();
            }

            public void Wait(CancellationToken cancellationToken)
            {
                semaphore.Wait(cancellationToken);
            }

            private void PulseAll()
            {
                lock (semaphore)
                {
                    Monitor.PulseAll(semaphore);
                }
            }
        }
    }
}
