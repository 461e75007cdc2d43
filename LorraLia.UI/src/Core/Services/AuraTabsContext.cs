/*
 * Keeps the set of open aura tabs in a DynamicData source cache keyed by string id, and handles
 * adding, duplicating, closing and reopening them. AddAuras pauses and rents the shared latch,
 * rejects ids that clash with existing tabs or are invalid, builds every tab, and only then
 * publishes the tabs to the cache. Copied auras first pass through ResolveConflicts and
 * ProcessAuras, which settle each id clash by overwrite, rename with a new id, or skip. The user
 * is asked about each clash unless a for-all choice was passed in or picked. A nested
 * semaphore-based limiter caps the concurrent aura operations handed out by AcquireSlot.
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
using LorraLia.UI.MainWindow.Models;
using LorraLia.UI.MainWindow.Services;
using LorraLia.UI.MainWindow.ViewModels;
using Humanizer;
using log4net;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI;

namespace LorraLia.UI.Core.Services;

internal sealed partial class AuraTabsContext : CloseableReactiveObject, IAuraTabs, ISharedContext, IPauseController
{
    private static readonly ILog Log;

    /// <summary>
    /// DuplicateTreeItem asks for confirmation before copying a directory that holds more auras
    /// than this.
    /// </summary>
    private static readonly int MaximumAurasWithoutConfirmation;

    private static readonly int UndoStackLimit;
    
    /// <summary>
    /// Buttons offered in the conflict dialog; ResolveConflicts casts the picked option's value
    /// straight to ConflictResolution, so each option's value must be one of its members.
    /// </summary>
    private static readonly DialogOption[] ConflictResolutionOptions;

    /// <summary>
    /// Holds properties of closed tabs; OnUndoCloseTab takes the newest one from the back.
    /// </summary>
    private readonly CircularBuffer<OverlayAuraProperties> undoStack;
    private readonly IUiSharedResourceLatch sharedResourceLatch;

    private readonly AuraTreeService auraTreeService;
    private readonly DialogService dialogService;
    private readonly AuraPropertiesProvider auraPropertiesProvider;
    private readonly IUniqueIdGenerator idGenerator;
    private readonly IFactory<AuraEditorViewModel, OverlayAuraProperties> auraTabViewModelFactory;
    /// <summary>
    /// Backing store for TabListById; collision checks, link lookups and removals all go through
    /// it.
    /// </summary>
    private readonly SourceCache<AuraTreeItemViewModel, string> tabListByIdSource;
    private readonly ConcurrencyLimiter auraOperationsLimiter;
    
    public CommandWrapper UndoCloseTabCommand { get; }

    public CommandWrapper CloseTabCommand { get; }

    public CommandWrapper DuplicateTabCommand { get; }
    
    /// <summary>
    /// Blocks until the limiter grants a permit. A cancelled token makes SemaphoreSlim.Wait throw,
    /// and then no permit is taken. The returned disposable gives back one permit, so callers must
    /// dispose it exactly once.
    /// </summary>
    public IDisposable AcquireSlot(CancellationToken token)
    {
        auraOperationsLimiter.Wait(token);
        return Disposable.Create(() => auraOperationsLimiter.Release());
    }

    public IDisposable Pause()
    {
        return sharedResourceLatch.Pause();
    }

    public IComplexAuraTrigger SystemTrigger { get; }
    
    public IObservableCache<AuraTreeItemViewModel, string> TabListById { get; }
    
    public IObservableCache<IAuraViewModel, string> AurasById { get; }

    public ReadOnlyObservableCollection<IAuraViewModel> AuraList { get; }

    public AuraTreeItemViewModel[] AddAuras(bool regenerateInvalidIds, params OverlayAuraProperties[] source)
    {
        // Copies the array into a new list, but RegenerateInvalidIds still rewrites Id on the
        // caller's property objects.
        return AddAuras(regenerateInvalidIds, new List<OverlayAuraProperties>(source));
    }

    public bool IsPaused => sharedResourceLatch.IsPaused;

    /// <summary>
    /// Breadth-first walk from the given auras along trigger links, returning each reachable aura
    /// once. Only TriggerProperties are scanned here. Linked ids resolve only against tabs already
    /// in the cache, and ids with no tab are dropped. Example: A links B and B links A; the queue
    /// yields A, then B, then A again, which is skipped by id, so the result is [A, B].
    /// </summary>
    public OverlayAuraProperties[] CollectAurasWithLinks(IEnumerable<OverlayAuraProperties> source)
    {
        var availableById = new Dictionary<string, OverlayAuraProperties>();
        var toProcess = new Queue<OverlayAuraProperties>(source);
        OverlayAuraProperties current;
        // The walk also stops early if a null entry is dequeued.
        while (toProcess.Any() && (current = toProcess.Dequeue()) != null)
        {
            if (availableById.ContainsKey(current.Id))
            {
                continue;
            }
            availableById[current.Id] = current;
            current.TriggerProperties
                .Select(x => x.Value)
                .OfType<IHasLinkedAuras>()
                .SelectMany(x => x.LinkedAuraIds)
                .ToArray()
                .Select(x => tabListByIdSource.Lookup(x))
                .Where(x => x.HasValue)
                .Select(x => x.Value)
                .Select(x => x.Properties)
                .ForEach(toProcess.Enqueue);
        }

        return availableById.Values.ToArray();
    }

    private AuraTreeItemViewModel[] AddAuras(bool regenerateInvalidIds, List<OverlayAuraProperties> items)
    {
        // Both latches are held for the whole add, so paused consumers never see a half-built
        // batch.
        using var latch = Pause();
        using var latch2 = sharedResourceLatch.Rent();
        if (regenerateInvalidIds)
        {
            items = RegenerateInvalidIds(items);
        }

        // Only clashes with tabs already in the cache are checked; one clash rejects the whole
        // batch before any tab is built.
        var collisions = FindCollisions(tabListByIdSource.Items, items).ToArray();
        if (collisions.Any())
        {
            throw new ArgumentException(StringTable.GetString(28283) + collisions.Select(x => new { x.auraProperties.Id, x.auraProperties.Name, x.existingAura.FullPath }).DumpToString());
        }

        // With regenerateInvalidIds false, invalid ids are rejected rather than fixed. IsInvalidId
        // also throws if the shared Default instance is passed.
        var invalidItems = items.Where(IsInvalidId).ToArray();
        if (invalidItems.Any())
        {
            throw new ArgumentException(StringTable.GetString(28584) + invalidItems.Select(x => new { x.Id, x.Name, x.Path }).DumpToString());
        }

        // Every tab is created before any is published, so a failing CreateTab leaves the cache as
        // it was.
        var result = new List<AuraTreeItemViewModel>();
        foreach (var item in items)
        {
            try
            {
                var tab = CreateTab(item);
                result.Add(tab);
            }
            catch (Exception ex)
            {
                Log.Warn(StringTable.GetString(28629) + item.Name + StringTable.GetString(28652) + item.DumpToTextRaw());
                throw new ApplicationException(StringTable.GetString(28629) + item.Name, ex);
            }
        }

        foreach (var tab in result)
        {
            Log.Debug(string.Format(StringTable.GetString(28419), tab, tabListByIdSource.Count));
            tabListByIdSource.AddOrUpdate(tab);
        }

        return result.ToArray();
    }

    /// <summary>
    /// Mutates the items in place: each one with an invalid id gets a fresh generated id, and the
    /// same list is returned.
    /// </summary>
    private List<OverlayAuraProperties> RegenerateInvalidIds(List<OverlayAuraProperties> items)
    {
        foreach (var item in items.Where(IsInvalidId))
        {
            item.Id = idGenerator.Next();
        }

        return items;
    }

    private static bool IsInvalidId(AuraModelProperties auraProperties)
    {
        // The shared Default instance must never be added as a real aura, so it is rejected
        // outright instead of being judged on its id.
        if (ReferenceEquals(auraProperties, OverlayAuraProperties.Default))
        {
            throw new ApplicationException(StringTable.GetString(28455));
        }

        return !auraProperties.IsValidId;
    }

    /// <summary>
    /// Lazily pairs each incoming aura with the first existing tab that has the same Id, and keeps
    /// only the pairs where such a tab exists. Duplicates within the incoming batch itself are not
    /// reported.
    /// </summary>
    private static IEnumerable<(OverlayAuraProperties auraProperties, AuraTreeItemViewModel existingAura)> FindCollisions(
        IEnumerable<AuraTreeItemViewModel> existingAuras,
        IEnumerable<OverlayAuraProperties> auras)
    {
        return auras
            .Select(auraProperties => new { auraProperties, existingAura = existingAuras.FirstOrDefault(x => x.Id == auraProperties.Id) })
            .Where(x => x.existingAura != null)
            .Select(x => (x.auraProperties, x.existingAura));
    }

    private bool FilterEyeTreeViewItems(object x)
    {
        return x is AuraTreeItemViewModel || x is ITreeViewItemViewModel;
    }

    private bool CanUndoCloseTab()
    {
        return !undoStack.IsEmpty;
    }

    /// <summary>
    /// Re-adds the most recently closed aura with its old id. If that id has been taken since,
    /// AddAuras throws. The command's can-execute state is refreshed because the buffer may now be
    /// empty.
    /// </summary>
    private void OnUndoCloseTab()
    {
        if (!CanUndoCloseTab())
        {
            return;
        }

        var item = undoStack.PopBack();
        AddAuras(false, item);
        UndoCloseTabCommand.RaiseCanExecuteChanged();
    }

    private bool HasAnySelectedRootNodeTabs(object x)
    {
        return x is AuraTreeItemViewModel || x is ITreeViewItemViewModel;
    }

    private static string WithCopySuffix(string value)
    {
        return value + StringTable.GetString(27841);
    }

    /// <summary>
    /// Only the second value of the pair becomes the limiter's new maximum; the first is ignored.
    /// </summary>
    private void UpdateMaximumCount((int, int) counts)
    {
        auraOperationsLimiter.MaximumCount = counts.Item2;
    }

    /// <summary>
    /// Gives invalid ids fresh values, then settles clashes with existing tabs. The tabs are not
    /// added here; callers pass the result to AddAuras.
    /// </summary>
    private async Task<OverlayAuraProperties[]> InsertAuras(IEnumerable<OverlayAuraProperties> auras, ConflictResolution resolution)
    {
        var items = new List<OverlayAuraProperties>(auras);
        items = RegenerateInvalidIds(items);
        var result = await ResolveConflicts(items, resolution);
        return result.ToArray();
    }

    /// <summary>
    /// Only Undefined or a for-all choice may be passed in. Single-conflict choices make sense only
    /// as dialog answers, so they are rejected here.
    /// </summary>
    private async Task<List<OverlayAuraProperties>> ResolveConflicts(List<OverlayAuraProperties> auras, ConflictResolution resolution)
    {
        if (resolution != ConflictResolution.Undefined &&
            resolution != ConflictResolution.SkipForAll &&
            resolution != ConflictResolution.OverwriteForAll &&
            resolution != ConflictResolution.KeepBothForAll)
        {
            throw new ArgumentOutOfRangeException(StringTable.GetString(28023), resolution, StringTable.GetString(27271));
        }

        return await ProcessAuras(auras, async (auraProperties, existingAura) =>
        {
            // A preset choice answers without showing the dialog.
            if (resolution != ConflictResolution.Undefined)
            {
                return resolution;
            }

            var result = await dialogService.ShowMessageBox(
                StringTable.GetString(27747),
                string.Concat(StringTable.GetString(28043), auraProperties.FullPath, StringTable.GetString(28054), existingAura.FullPath, StringTable.GetString(28066)),
                "",
                true,
                ConflictResolutionOptions);
            return (ConflictResolution)result.Item1.Value;
        }, resolution);
    }

    private async Task<List<OverlayAuraProperties>> ProcessAuras(
        List<OverlayAuraProperties> auras,
        Func<OverlayAuraProperties, AuraTreeItemViewModel, Task<ConflictResolution>> resolver,
        ConflictResolution resolution)
    {
        // Repeats until no incoming aura clashes with a tab. Every handled branch removes the
        // clash it found, so the loop ends: Overwrite drops the tab, KeepBoth gives the aura a new
        // id, and Skip drops the aura. FirstOrDefault on an empty sequence yields (null, null),
        // which is the exit signal.
        while (true)
        {
            var (auraProperties, existingAura) = FindCollisions(tabListByIdSource.Items, auras).FirstOrDefault();
            if (auraProperties == null && existingAura == null)
            {
                return auras;
            }

            var conflictResolution = resolution == ConflictResolution.Undefined
                ? await resolver(auraProperties, existingAura)
                : resolution;
            // A for-all answer replaces the local resolution, so later clashes skip the resolver;
            // single answers cover only the current clash.
            if (conflictResolution == ConflictResolution.KeepBothForAll ||
                conflictResolution == ConflictResolution.OverwriteForAll ||
                conflictResolution == ConflictResolution.SkipForAll)
            {
                Log.Debug(string.Format(StringTable.GetString(27300), conflictResolution));
                resolution = conflictResolution;
            }

            switch (conflictResolution)
            {
                case ConflictResolution.Overwrite:
                case ConflictResolution.OverwriteForAll:
                    Log.Debug(string.Format(StringTable.GetString(27342), existingAura));
                    // The existing tab leaves the cache at once, before the replacement is added
                    // by the caller.
                    tabListByIdSource.Remove(existingAura);
                    break;
                case ConflictResolution.KeepBoth:
                case ConflictResolution.KeepBothForAll:
                {
                    var oldId = auraProperties.Id;
                    var newId = idGenerator.Next();
                    var oldName = auraProperties.Name;
                    // The copy suffix is added only when both full paths match. Example:
                    // duplicating an aura inside its own folder gives a renamed copy, while an
                    // aura moved to a new folder keeps its name.
                    var newName = string.Equals(existingAura.FullPath, auraProperties.FullPath) ? WithCopySuffix(oldName) : oldName;
                    Log.Debug(string.Concat(
                        StringTable.GetString(27359), auraProperties.Name,
                        StringTable.GetString(27373), oldId,
                        StringTable.GetString(27379), newName,
                        StringTable.GetString(27373), newId,
                        StringTable.GetString(27385)));
                    auraProperties.Name = newName;
                    auraProperties.Id = newId;
                    // Links to the old id are rewritten in all five property groups of every aura
                    // in this batch, so links inside the batch follow the renamed aura. Example: A
                    // has id "1" and clashes, B links to "1"; A gets new id "x", and B's link to
                    // "1" becomes "x".
                    var linkedAuras = auras
                        .SelectMany(x => x.TriggerProperties.Concat(x.OnEnterActionProperties).Concat(x.WhileActiveActionProperties).Concat(x.OnExitActionProperties).Concat(x.CoresProperties))
                        .Select(x => x.Value)
                        .OfType<IHasLinkedAuras>()
                        .Where(x => x.LinkedAuraIds.Contains(oldId))
                        .ToArray();
                    foreach (var linkedAura in linkedAuras)
                    {
                        linkedAura.LinkedAuraIds.Replace(oldId, newId);
                    }
                    break;
                }
                case ConflictResolution.Skip:
                case ConflictResolution.SkipForAll:
                    Log.Debug(StringTable.GetString(27387) + existingAura.FullPath + StringTable.GetString(27149) + auraProperties.Name);
                    // The skipped aura is removed from the list that is finally returned.
                    auras.Remove(auraProperties);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(StringTable.GetString(27162), conflictResolution, StringTable.GetString(27176));
            }
        }
    }

    private async Task DuplicateTreeItem(object item)
    {
        if (!FilterEyeTreeViewItems(item))
        {
            return;
        }

        // The clones keep their originals' ids, so every clone clashes. The KeepBothForAll insert
        // below gives each one a new id and rewrites links among the clones.
        var auras = auraPropertiesProvider.CloneProperties(auraPropertiesProvider.CollectProperties(item));
        if (item is EyeAuraTreeViewItemViewModel || item is AuraTreeItemViewModel)
        {
            Log.Debug(string.Format(StringTable.GetString(27197), item));
        }
        else if (item is EyeDirectoryTreeViewItemViewModel directory)
        {
            var children = directory.FindChildrenOfType<EyeAuraTreeViewItemViewModel>().Count();
            Log.Debug(string.Format(StringTable.GetString(27547), directory.Path, children));
            // Large directories need user consent; declining ends the duplication before a folder
            // is created.
            if (children > MaximumAurasWithoutConfirmation)
            {
                Log.Debug(StringTable.GetString(27585));
                var confirmed = await dialogService.ShowConfirmation(
                    StringTable.GetString(27221),
                    string.Concat(
                        StringTable.GetString(27234),
                        directory.Path,
                        StringTable.GetString(27523),
                        StringTable.GetString(27539).ToQuantity(children, ShowQuantityAs.Numeric),
                        StringTable.GetString(27544)));
                if (!confirmed)
                {
                    Log.Debug(StringTable.GetString(27640));
                    return;
                }

                Log.Debug(StringTable.GetString(27411));
            }

            var path = directory.Path;
            // The copy goes into a new folder named after the source path plus the copy suffix.
            var folder = auraTreeService.CreateFolder(WithCopySuffix(path));
            foreach (var auraProperties in auras)
            {
                // The source path prefix is replaced with the new folder path. Example: path
                // "A/B", aura at "A/B/C", new folder path F; the aura's path becomes F + "/C".
                if (auraProperties.Path != null && auraProperties.Path.StartsWith(path))
                {
                    auraProperties.Path = string.Concat(folder.Path, auraProperties.Path.Substring(path.Length));
                }
            }
        }

        var insertedAuras = await InsertAuras(auras, ConflictResolution.KeepBothForAll);
        // Ids were already settled above, so no regeneration is requested; the first new tab
        // becomes the selection.
        var tabs = AddAuras(false, insertedAuras);
        if (tabs.Length > 0)
        {
            auraTreeService.SelectedValue = tabs.First();
        }
    }

    private async Task CloseTreeItem(object item)
    {
        using var benchmark = new BenchmarkTimer(string.Format(StringTable.GetString(27438), item), null, StringTable.GetString(27473));
        if (!HasAnySelectedRootNodeTabs(item))
        {
            return;
        }

        // The three item kinds are handled separately. An item that passed the filter but is none
        // of them reaches the throw at the end.
        if (item is AuraTreeItemViewModel tab)
        {
            RemoveTab(tab);
            benchmark.Step(string.Format(StringTable.GetString(27497), tab));
        }
        else if (item is EyeAuraTreeViewItemViewModel auraItem)
        {
            RemoveTab(auraItem.Value);
            benchmark.Step(string.Format(StringTable.GetString(27512), auraItem));
        }
        else if (item is EyeDirectoryTreeViewItemViewModel dir)
        {
            var auraTabs = dir
                .FindChildrenOfType<EyeAuraTreeViewItemViewModel>()
                .Select(x => x.Value)
                .ToArray();
            benchmark.Step(string.Format(StringTable.GetString(26766), auraTabs.Length));
            // An empty directory is detached from the tree without asking.
            if (!auraTabs.Any())
            {
                dir.Parent = null;
                return;
            }

            var confirmed = await dialogService.ShowConfirmation(
                StringTable.GetString(26815),
                string.Concat(
                    StringTable.GetString(26828),
                    dir.Path,
                    StringTable.GetString(26868),
                    StringTable.GetString(26874).ToQuantity(auraTabs.Length, ShowQuantityAs.Numeric),
                    StringTable.GetString(26879)));
            if (!confirmed)
            {
                return;
            }

            foreach (var child in auraTabs)
            {
                RemoveTab(child);
                benchmark.Step(string.Format(StringTable.GetString(27497), child));
            }

            // The directory is detached only after all of its auras are removed, and only if the
            // user confirmed.
            dir.Parent = null;
            benchmark.Step(string.Format(StringTable.GetString(26626), dir));
        }
        else
        {
            throw new ArgumentOutOfRangeException(string.Format(StringTable.GetString(26647), item));
        }
    }

    private sealed partial class ConcurrencyLimiter : DisposableReactiveObject
    {
        private readonly SemaphoreSlim semaphore;
        private readonly CancellationTokenSource cancellationTokenSource;
        private int maximumCount;
        private int pendingReduction;

        public int CurrentCount => semaphore.CurrentCount;

        /// <summary>
        /// Raising the maximum releases the difference as new permits; for example 2 to 5 releases
        /// 3. Lowering it takes no permits back and only adds the difference to pendingReduction;
        /// for example 5 to 3 adds 2, and CurrentCount stays the same.
        /// </summary>
        public int MaximumCount
        {
            get => maximumCount;
            set
            {
                lock (semaphore)
                {
                    var delta = value - maximumCount;
                    maximumCount = value;
                    if (delta > 0)
                    {
                        semaphore.Release(delta);
                    }
                    else
                    {
                        pendingReduction -= delta;
                    }

                    Monitor.Pulse(semaphore);
                }
            }
        }

        public int Release()
        {
            return semaphore.Release();
        }

        public int Release(int releaseCount)
        {
            return semaphore.Release(releaseCount);
        }

        public void Wait()
        {
            semaphore.Wait();
        }

        public void Wait(CancellationToken token)
        {
            semaphore.Wait(token);
        }

        private void NotifyWaiters()
        {
            lock (semaphore)
            {
                Monitor.PulseAll(semaphore);
            }
        }
    }
}
