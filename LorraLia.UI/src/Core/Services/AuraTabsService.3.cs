/*
 * Keeps the aura tabs in a keyed cache and changes that cache by importing, duplicating and
 * closing tabs, with pause and turn-taking gates around the changes. An import assigns missing
 * ids, then resolves id clashes with existing tabs by replacing, renaming or skipping, and only
 * then calls AddOrUpdateAuras. AddOrUpdateAuras rejects any clash or invalid id that is still left
 * before it creates view models and adds them to eyeSourceCache. DuplicateTab clones the auras of
 * the chosen item, moves folder paths to a new folder, and sends the clones through the same
 * import path with rename-all. CloseTab removes tabs through RemoveAuraTab and clears the Parent
 * of folder nodes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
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
    internal sealed partial class AuraTabsService : CloseableReactiveObject, IAuraTabsContext, LorraLia.Shared.ISharedContext, LorraLia.Shared.Services.IPauseController, INotifyPropertyChanged
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(AuraTabsService));
        private static readonly int MaxAurasWithoutConfirmation;
        private static readonly int MaxUndoQueueByteSize;
        private static readonly DialogChoice[] ConflictResolutionChoices;

        /// <summary>
        /// CanUndoCloseTab enables the undo command only while this buffer holds at least one
        /// entry.
        /// </summary>
        private readonly CircularBuffer<OverlayAuraProperties> undoCloseTabStack;
        private readonly IUiSharedResourceLatch sharedResourcePauseLatch;
        private readonly AuraTreeService auraTreeService;
        private readonly DialogService dialogService;
        private readonly AuraOrganizer auraOrganizer;
        private readonly IUniqueIdGenerator uniqueIdGenerator;
        private readonly IFactory<OverlayAuraViewModel, OverlayAuraProperties> eyeRepository;
        private readonly SourceCache<AuraTabViewModel, string> eyeSourceCache;
        /// <summary>
        /// A SemaphoreSlim-backed gate: each AcquireTurn takes one slot, and ApplyConcurrencyLimit
        /// sets its MaximumCount.
        /// </summary>
        private readonly ConcurrencyLimiter tabModificationAwaiter;
        public CommandWrapper UndoCloseTabCommand { get; }
        public CommandWrapper CloseTabCommand { get; }
        public CommandWrapper DuplicateTabCommand { get; }

        /// <summary>
        /// Blocks until a slot is free or the token is cancelled. The returned disposable releases
        /// exactly one slot, so each caller must dispose it exactly once. On cancellation
        /// SemaphoreSlim.Wait throws OperationCanceledException before any slot is taken or any
        /// disposable is handed out.
        /// </summary>
        public IDisposable AcquireTurn(CancellationToken cancellationToken)
        {
            tabModificationAwaiter.WaitCancellable(cancellationToken);
            return Disposable.Create(() => tabModificationAwaiter.ReleaseOne());
        }

        public IDisposable Pause()
        {
            return sharedResourcePauseLatch.Pause();
        }

        public IComplexAuraTrigger SystemTrigger { get; }

        public IObservableCache<AuraTabViewModel, string> TabListById { get; }

        public IObservableCache<IAuraViewModel, string> AurasById { get; }

        public ReadOnlyObservableCollection<IAuraViewModel> AuraList { get; }

        /// <summary>
        /// The list wraps the caller's own instances, so ids assigned here are written back onto
        /// the objects the caller passed in.
        /// </summary>
        public AuraTabViewModel[] AddOrUpdateAuras(bool assignMissingIds, params OverlayAuraProperties[] auras)
        {
            return DropToGridRoot(assignMissingIds, new List<OverlayAuraProperties>(auras));
        }

        public bool IsPaused => sharedResourcePauseLatch.IsPaused;

        /// <summary>
        /// Walks aura links breadth-first. Each dequeued aura adds the ids listed by those trigger
        /// properties that implement IHasLinkedAuras, and the matching tabs found in eyeSourceCache
        /// have their properties queued in turn. Keying cloneMap by Id visits each aura once, so
        /// cycles end. Example: if A links to B and B links back to A, the walk dequeues A, then B,
        /// then skips A again, and returns [A, B]. Linked ids that have no tab in the cache are
        /// dropped.
        /// </summary>
        public OverlayAuraProperties[] CollectLinkedAuras(IEnumerable<OverlayAuraProperties> source)
        {
            var cloneMap = new Dictionary<string, OverlayAuraProperties>();
            var queue = new Queue<OverlayAuraProperties>(source);
            while (queue.Any())
            {
                var aura = queue.Dequeue();
                if (aura == null)
                {
                    break;
                }

                if (cloneMap.ContainsKey(aura.Id))
                {
                    continue;
                }

                cloneMap[aura.Id] = aura;
                // Unlike the rename path, this walk looks only at trigger properties, not at
                // action or core properties.
                aura.TriggerProperties
                    .Select(x => x.Value)
                    .OfType<IHasLinkedAuras>()
                    .SelectMany(x => x.LinkedAuraIds)
                    .ToArray()
                    .Select(x => eyeSourceCache.Lookup(x))
                    .Where(x => x.HasValue)
                    .Select(x => x.Value)
                    .Select(x => x.Properties)
                    .ForEach(queue.Enqueue);
            }
            return cloneMap.Values.ToArray();
        }

        /// <summary>
        /// Expects every id clash to be resolved already, because a new aura whose Id matches an
        /// existing tab throws instead of overwriting it. The pause and the rented latch are held
        /// until the method returns or throws.
        /// </summary>
        private AuraTabViewModel[] DropToGridRoot(bool assignMissingIds, List<OverlayAuraProperties> newAuraProperties)
        {
            using var pause = Pause();
            using var lockSemaphore = sharedResourcePauseLatch.Rent();
            if (assignMissingIds)
            {
                newAuraProperties = AssignMissingIds(newAuraProperties);
            }

            // Clashes are checked before invalid ids, so a list with both kinds of problem reports
            // the clashes.
            var renameMap = FindConflicts(eyeSourceCache.Items, newAuraProperties)
                .ToArray();

            if (renameMap.Any())
            {
                var message = $"Resolve conflicts first: {renameMap.Select(x => new {x.auraProperties.Id, x.auraProperties.Name, x.existingAura.FullPath}).DumpToString()}";
                throw new ArgumentException(message);
            }
            {
                // Once the optional id assignment has run, any aura whose id is still invalid
                // fails the whole call. HasInvalidId also throws on the shared Default instance.
                var invalidAuras = newAuraProperties.Where(HasInvalidId).ToArray();
                if (invalidAuras.Any())
                {
                    var message = $"Aura tabs are not allowed inside auras: {invalidAuras.Select(x => new {x.Id, x.Name, x.Path}).DumpToString()}";
                    throw new ArgumentException(message);
                }
            }
            var mappedViewModels = new List<AuraTabViewModel>();
            // Every view model is built before any is added, so a failure in CreateAuraTab leaves
            // eyeSourceCache as it was.
            foreach (var droppedAura in newAuraProperties)
            {
                try
                {
                    var droppedViewModel = CreateAuraTab(droppedAura);
                    mappedViewModels.Add(droppedViewModel);
                }
                catch (Exception e)
                {
                    log.Warn($"Failed to import aura: {droppedAura.Name}, aura properties:\r\n{droppedAura.DumpToTextRaw()}");
                    throw new ApplicationException($"Failed to import aura: {droppedAura.Name}", e);
                }
            }
            // Reached only once every creation has succeeded; AddOrUpdate inserts each tab keyed
            // by its id.
            foreach (var mappedViewModel in mappedViewModels)
            {
                log.Debug($"Adding new aura {mappedViewModel}, current count: {eyeSourceCache.Count}");
                eyeSourceCache.AddOrUpdate(mappedViewModel);
            }
            return mappedViewModels.ToArray();
        }

        /// <summary>
        /// Changes the list's elements in place and returns the same list, giving fresh ids only to
        /// auras whose IsValidId is false.
        /// </summary>
        private List<OverlayAuraProperties> AssignMissingIds(List<OverlayAuraProperties> source)
        {
            foreach (var aura in source.Where(HasInvalidId))
            {
                aura.Id = uniqueIdGenerator.Next();
            }
            return source;
        }

        /// <summary>
        /// Throws instead of returning a result when given OverlayAuraProperties.Default, which
        /// aborts both id assignment and the validation in DropToGridRoot.
        /// </summary>
        private static bool HasInvalidId(AuraModelProperties auraProperties)
        {
            if (auraProperties == OverlayAuraProperties.Default)
            {
                throw new ApplicationException(StringTable.GetString(23739));
            }
            return !auraProperties.IsValidId;
        }

        /// <summary>
        /// Pairs each dropped aura with the first existing tab that has the same Id, skipping auras
        /// with no match. The query is lazy and reads the tabs only when it is enumerated, so
        /// callers enumerate it at once, before the cache changes.
        /// </summary>
        private static IEnumerable<(OverlayAuraProperties auraProperties, AuraTabViewModel existingAura)> FindConflicts(IEnumerable<AuraTabViewModel> eyeAuraTabViewModels, IEnumerable<OverlayAuraProperties> droppedData)
        {
            return droppedData
                .Select(auraProperties => new
                {
                        auraProperties = auraProperties,
                        existingAura= eyeAuraTabViewModels.FirstOrDefault(x => x.Id == auraProperties.Id)
                })
                .Where(x => x.existingAura != null)
                .Select(x => (x.auraProperties, x.existingAura));
        }

        /// <summary>
        /// Accepts a tab or any tree view item; DuplicateTab returns without doing anything for any
        /// other argument.
        /// </summary>
        private bool CanDuplicateTab(object evt)
        {
            return evt is AuraTabViewModel || evt is ITreeViewItemViewModel;
        }

        private bool CanUndoCloseTab()
        {
            return !undoCloseTabStack.IsEmpty;
        }

        /// <summary>
        /// Same test as for duplicating; CloseTab returns early when it fails.
        /// </summary>
        private bool CanCloseTab(object evt)
        {
            return evt is AuraTabViewModel || evt is ITreeViewItemViewModel;
        }

        /// <summary>
        /// Example: "Folder" becomes "Folder.#".
        /// </summary>
        private static string UniqueRenamePattern(string name)
        {
            return name + ".#";
        }

        /// <summary>
        /// Only the second value of the pair is used, as the limiter's maximum count.
        /// </summary>
        private void ApplyConcurrencyLimit((int, int) limits)
        {
            tabModificationAwaiter.MaximumCount = limits.Item2;
        }

        /// <summary>
        /// Ids are assigned before the clash search, so auras with no id take part in the search
        /// with their new ids.
        /// </summary>
        private async Task<OverlayAuraProperties[]> PrepareAurasForImport(IEnumerable<OverlayAuraProperties> source, ConflictResolution conflictResolution)
        {
            var auras = new List<OverlayAuraProperties>(source);
            auras = AssignMissingIds(auras);
            auras = await ResolveConflictsWithRename(auras, conflictResolution);
            return auras.ToArray();
        }

        private async Task<List<OverlayAuraProperties>> ResolveConflictsWithRename(List<OverlayAuraProperties> newAuraProperties, ConflictResolution conflictResolution)
        {
            // Only Undefined or one of the three "All" values is accepted here. The per-item
            // values Replace, Rename and Skip throw ArgumentOutOfRangeException, and they come
            // into play only as choices made in the dialog.
            if (conflictResolution != ConflictResolution.Undefined &&
                conflictResolution != ConflictResolution.SkipAll &&
                conflictResolution != ConflictResolution.ReplaceAll &&
                conflictResolution != ConflictResolution.RenameAll)
            {
                throw new ArgumentOutOfRangeException(nameof(conflictResolution), conflictResolution, StringTable.GetString(24155));
            }

            return await ResolveConflictsWithRename(newAuraProperties, async (newAura, existingAura) =>
            {
                // The captured argument is the caller's original choice, so once it is set the
                // dialog is never shown.
                if (conflictResolution != ConflictResolution.Undefined)
                {
                    return conflictResolution;
                }

                // Asks the user what to do about this one clash and casts the first item of the
                // chosen answer to ConflictResolution.
                var renameResult = await dialogService.AskChoice(
                    StringTable.GetString(23935),
                    StringTable.GetString(23895) +
                    newAura.FullPath +
                    "\"\r\nwas conflicting with another aura at \"" +
                    existingAura.FullPath +
                    "\"",
                    "",
                    true,
                    ConflictResolutionChoices);
                return (ConflictResolution) renameResult.Item1.Value;
            }, conflictResolution);
        }

        /// <summary>
        /// Resolves one clash per pass and then searches again. Replace removes the existing tab
        /// from the cache, Rename gives the new aura a fresh id, and Skip drops the new aura from
        /// the list, so each pass clears the clash it found. Once an "All" value is picked it is
        /// stored in conflictResolution, and later clashes reuse it without calling the handler.
        /// </summary>
        private async Task<List<OverlayAuraProperties>> ResolveConflictsWithRename(List<OverlayAuraProperties> newAuras, Func<OverlayAuraProperties, AuraTabViewModel, Task<ConflictResolution>> conflictHandler, ConflictResolution conflictResolution)
        {
            var pair = FindConflicts(eyeSourceCache.Items, newAuras).FirstOrDefault(); // prevent defered execution
            // When there are no clashes left, FirstOrDefault yields a default tuple with both
            // items null, which ends the loop.
            while (pair.auraProperties != null || pair.existingAura != null)
            {
                var(newAura, conflictingAura) = pair;
                var pickedResolution = conflictResolution != ConflictResolution.Undefined
                    ? conflictResolution
                    : await conflictHandler(newAura, conflictingAura);
                if (pickedResolution == ConflictResolution.SkipAll ||
                    pickedResolution == ConflictResolution.ReplaceAll ||
                    pickedResolution == ConflictResolution.RenameAll)
                {
                    log.Debug($"Conflict resolution: {pickedResolution}");
                    conflictResolution = pickedResolution;
                }

                switch (pickedResolution)
                {
                    case ConflictResolution.Replace:
                    case ConflictResolution.ReplaceAll:
                    {
                        log.Debug(string.Format(StringTable.GetString(24080), conflictingAura));
                        // The existing tab leaves the cache now, so the next search no longer sees
                        // it. The incoming aura is added later, by AddOrUpdateAuras.
                        eyeSourceCache.Remove(conflictingAura);
                        break;
                    }
                    case ConflictResolution.Rename:
                    case ConflictResolution.RenameAll:
                    {
                        var oldId = newAura.Id;
                        var oldName = newAura.Name;
                        var newId = uniqueIdGenerator.Next();
                        // The name changes only when the full paths match. Example: existing and
                        // new both at "X/Aura" rename the new one to "Aura.#", while a new aura at
                        // "Y/Aura" keeps its name and only gets a new id.
                        var newName = string.Equals(conflictingAura.FullPath, newAura.FullPath)
                            ? UniqueRenamePattern(oldName)
                            : oldName;
                        newAura.Id = newId;
                        log.Debug(StringTable.GetString(24067) + newAura.Name + StringTable.GetString(24561) + oldId + StringTable.GetString(24559) + newName + StringTable.GetString(24561) + newId + StringTable.GetString(24549));
                        newAura.Name = newName;
                        // Rewrites links in every aura still on the import list, across its
                        // trigger, on-enter, while-active, on-exit and core properties, so links
                        // follow the renamed id. ToArray gathers the matching holders before any
                        // LinkedAuraIds is changed.
                        newAuras
                            .SelectMany(x => x.TriggerProperties.Concat(x.OnEnterActionProperties).Concat(x.WhileActiveActionProperties).Concat(x.OnExitActionProperties).Concat(x.CoresProperties))
                            .Select(x => x.Value)
                            .OfType<IHasLinkedAuras>()
                            .Where(x => x.LinkedAuraIds.Contains(oldId))
                            .ToArray()
                            .ForEach(x => x.LinkedAuraIds.Replace(oldId, newId));
                        break;
                    }
                    case ConflictResolution.Skip:
                    case ConflictResolution.SkipAll:
                    {
                        log.Debug($"Removing aura from import list and proceeding to next one: {conflictingAura.FullPath} conflicting with {newAura.Name}");
                        // Only the new aura is removed; links to it from other auras on the list
                        // stay as they are.
                        newAuras.Remove(newAura);
                        break;
                    }
                    default:
                        throw new ArgumentOutOfRangeException(nameof(pickedResolution), pickedResolution, StringTable.GetString(24506));
                }
                pair = FindConflicts(eyeSourceCache.Items, newAuras).FirstOrDefault(); // prevent defered execution
            }
            return newAuras;
        }

        private async Task DuplicateTab(object item)
        {
            if (!CanDuplicateTab(item))
            {
                return;
            }

            // The clones, not the originals, are imported, so the source tab or folder is left
            // unchanged.
            var auras = auraOrganizer.CloneAuras(auraOrganizer.ExtractAuras(item));
            if (item is EyeAuraTreeViewItemViewModel || item is AuraTabViewModel)
            {
                log.Debug(string.Format(StringTable.GetString(24481), item));
            }
            else if (item is EyeDirectoryTreeViewItemViewModel folder)
            {
                var auraCount = folder.FindChildrenOfType<EyeAuraTreeViewItemViewModel>().Count();
                log.Debug(string.Format(StringTable.GetString(24457), folder.Path, auraCount));
                // A confirmation is asked only when the folder holds more than
                // MaxAurasWithoutConfirmation auras. Declining returns before a folder or any tab
                // is created.
                if (auraCount > MaxAurasWithoutConfirmation)
                {
                    log.Debug(StringTable.GetString(24349));
                    var confirmed = await dialogService.AskConfirmation(
                        StringTable.GetString(24423),
                        StringTable.GetString(24410) + folder.Path + StringTable.GetString(24373) + StringTable.GetString(24357).ToQuantity(auraCount, ShowQuantityAs.Numeric) + StringTable.GetString(24352));
                    if (!confirmed)
                    {
                        log.Debug(StringTable.GetString(20714));
                        return;
                    }
                    log.Debug(StringTable.GetString(20687));
                }

                var sourcePath = folder.Path;
                // Clone paths under the source folder are moved into the new folder. Example: with
                // source "A/B" and target "A/B.#", the path "A/B/C" becomes "A/B.#/C".
                var targetFolder = auraTreeService.CreateFolder(UniqueRenamePattern(sourcePath));
                foreach (var aura in auras)
                {
                    if (aura.Path != null && aura.Path.StartsWith(sourcePath))
                    {
                        aura.Path = targetFolder.Path + aura.Path.Substring(sourcePath.Length);
                    }
                }
            }

            // RenameAll gives clones that share ids with the originals fresh ids without asking
            // the user.
            var preparedAuras = await PrepareAurasForImport(auras, ConflictResolution.RenameAll);
            // Ids were already assigned above, hence false.
            var tabs = AddOrUpdateAuras(false, preparedAuras);
            // Nothing is selected if the import ended up with no tabs, as for an empty folder.
            if (tabs.Any())
            {
                auraTreeService.SelectedValue = tabs.First();
            }
        }

        /// <summary>
        /// Handles the argument in this order: a tab, then an aura tree item (whose Value is its
        /// tab), then a folder node.
        /// </summary>
        private async Task CloseTab(object item)
        {
            using var benchmark = new BenchmarkTimer($"Dropping folders and data for a drag-n-drop event {item}", null);
            if (!CanCloseTab(item))
            {
                return;
            }

            var dropped = item as AuraTabViewModel;
            if (dropped != null)
            {
                RemoveAuraTab(dropped);
                benchmark.Step($"Dropped single tab view model {dropped}");
                return;
            }

            var directoryNode = item as EyeAuraTreeViewItemViewModel;
            if (directoryNode != null)
            {
                RemoveAuraTab(directoryNode.Value);
                benchmark.Step($"Dropped single aura tree view model {directoryNode}");
                return;
            }

            var dropRoot = item as EyeDirectoryTreeViewItemViewModel;
            if (dropRoot != null)
            {
                var droppedAuras = dropRoot
                    .FindChildrenOfType<EyeAuraTreeViewItemViewModel>()
                    .Select(x => x.Value)
                    .ToArray();
                benchmark.Step($"Dropped a folder {dropRoot} with {droppedAuras.Length} tabs in it");
                if (droppedAuras.Any())
                {
                    // Asks only when the folder has auras in it; an empty folder just has its
                    // Parent cleared.
                    var confirmed = await dialogService.AskConfirmation(
                        StringTable.GetString(20515),
                        $"Are you sure you want to async move folder {dropRoot.Path} and {"Aura".ToQuantity(droppedAuras.Length, ShowQuantityAs.Numeric)}?");
                    if (!confirmed)
                    {
                        return;
                    }

                    foreach (var droppedAura in droppedAuras)
                    {
                        RemoveAuraTab(droppedAura);
                        benchmark.Step($"Dropped single tab view model {droppedAura}");
                    }
                    // The Parent is cleared only after every tab in the folder has been removed,
                    // so a declined dialog leaves both the tabs and the folder in place.
                    dropRoot.Parent = null;
                    benchmark.Step($"Removed dropped folder {dropRoot}");
                }
                else
                {
                    dropRoot.Parent = null;
                }
                return;
            }
            // Reached by tree items of any other type, because CanCloseTab lets every
            // ITreeViewItemViewModel through.
            throw new ArgumentOutOfRangeException($"Data is of unknown type {item}");
        }

        private sealed partial class ConcurrencyLimiter : DisposableReactiveObject
        {
            /// <summary>
            /// ReleaseOne and ReleaseMany return the semaphore count as it was before the release,
            /// as SemaphoreSlim.Release does.
            /// </summary>
            private readonly SemaphoreSlim semaphore;
            private readonly CancellationTokenSource cancellationTokenSource;
            private int maximumCount;
            private int requestedCount;

            public int CurrentCount => semaphore.CurrentCount;

            public int ReleaseOne()
            {
                return semaphore.Release();
            }

            public int ReleaseMany(int count)
            {
                return semaphore.Release(count);
            }

            public void WaitOne()
            {
                semaphore.Wait();
            }

            /// <summary>
            /// If the token is cancelled, this throws OperationCanceledException without taking a
            /// slot.
            /// </summary>
            public void WaitCancellable(CancellationToken cancellationToken)
            {
                semaphore.Wait(cancellationToken);
            }

            private void PulseWaiters()
            {
                // Monitor.PulseAll requires the caller to hold the lock on the same object, hence
                // the lock block around it.
                lock (semaphore)
                {
                    Monitor.PulseAll(semaphore);
                }
            }
        }
    }
}
