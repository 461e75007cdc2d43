/*
 * Keeps open auras as tabs in a cache keyed by aura id, and handles opening, duplicating, closing
 * and reopening them. New auras are first given ids where they lack a valid one. ResolveConflicts
 * then settles any clash with an existing tab by removing that tab, giving the aura a fresh id or
 * dropping the aura. AddTabs rejects any clash that is still left. Duplication clones the
 * properties, moves directory paths under a new copy folder, resolves clashes without prompting,
 * opens the result and selects the first new tab. Separately, AcquireSlot and ConcurrencyLimiter
 * gate callers through a semaphore whose limit can change at run time.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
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
using Humanizer;
using PoeShared.Dialogs.Services;
using PoeShared.Dialogs.ViewModels;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI;

namespace LorraLia.UI.Core.Services;

internal sealed partial class AuraTabManager : CloseableReactiveObject, IAuraTabHost, ISharedContext, IPauseController
{
    private static readonly IFluentLog Log = typeof(IAuraTabHost).PrepareLogger();
    /// <summary>
    /// Directories with more aura children than this ask for confirmation before duplicating, so
    /// 100 children pass silently and 101 prompt.
    /// </summary>
    private static readonly int MaxDirectoryChildCount = 100;
    private static readonly int HistoryCapacity = 5;

    /// <summary>
    /// Each button carries a ConflictResolution value that ResolveConflicts casts back, so every
    /// value used here must be one its switch handles.
    /// </summary>
    private static readonly MessageBoxElement[] AuraMoveConfirmationResponses = new[]
    {
        MessageBoxElement.Create("Copy Aura", ConflictResolution.CopyAura),
        MessageBoxElement.Create("Replace Aura", ConflictResolution.ReplaceAura),
        MessageBoxElement.Create("Cancel", ConflictResolution.Cancel),
    };

    /// <summary>
    /// Holds the properties of closed auras; UndoCloseTab takes entries from the back of this
    /// buffer.
    /// </summary>
    private readonly CircularBuffer<OverlayAuraProperties> closedAurasHistory = new(HistoryCapacity);
    private readonly IUiSharedResourceLatch uiResourceLatch;
    private readonly AuraTreeService auraTreeService;
    private readonly IMessageBoxService messageBoxService;
    private readonly AuraPropertiesMapper propertiesMapper;
    private readonly IUniqueIdGenerator uniqueIdGenerator;
    private readonly IFactory<AuraTabItem, OverlayAuraProperties> tabFactory;
    /// <summary>
    /// Keyed by tab Id, so adding a tab whose id is already present would replace the existing
    /// entry; this is why AddTabs refuses clashing ids.
    /// </summary>
    private readonly SourceCache<AuraTabViewModel, string> tabsById = new(x => x.Id);
    private readonly ConcurrencyLimiter slotLimiter;

    public CommandWrapper UndoCloseTabCommand { get; }
    public CommandWrapper CloseTabCommand { get; }
    public CommandWrapper DuplicateTabCommand { get; }

    /// <summary>
    /// Blocks the calling thread until a permit is free; if the token is cancelled,
    /// SemaphoreSlim.Wait throws and no permit is taken. Disposing the returned handle gives the
    /// permit back through ReleaseSlot.
    /// </summary>
    public IDisposable AcquireSlot(CancellationToken cancellationToken)
    {
        slotLimiter.WaitCancellable(cancellationToken);
        return Disposable.Create(ReleaseSlot);
    }

    public IDisposable Pause()
    {
        return uiResourceLatch.Pause();
    }

    public IComplexAuraTrigger SystemTrigger { get; }
    public IObservableCache<AuraTabViewModel, string> TabListById { get; }
    public IObservableCache<IAuraViewModel, string> AurasById { get; }
    public ReadOnlyObservableCollection<IAuraViewModel> AuraList { get; }

    /// <summary>
    /// The array is copied into a list because the id and add steps work on List. With isUnsafe
    /// set, ids are not assigned, so any aura without a valid id makes AddTabs throw.
    /// </summary>
    public AuraTabViewModel[] OpenAuras(bool isUnsafe, params OverlayAuraProperties[] auras)
    {
        return AddTabs(isUnsafe, new List<OverlayAuraProperties>(auras));
    }

    public bool IsPaused => uiResourceLatch.IsPaused;

    /// <summary>
    /// Passes a selector that gathers linked aura ids from the trigger, on-enter, while-active,
    /// on-exit and core property lists of a tab.
    /// </summary>
    public AuraTabViewModel[] FindDependentTabs(params AuraTabViewModel[] tabs)
    {
        return FindTabsByLinks(tab =>
        {
            var properties = tab.Properties;
            return new IList<PoeConfigMetadata<IAuraProperties>>[]
                {
                    properties.TriggerProperties,
                    properties.OnEnterActionProperties,
                    properties.WhileActiveActionProperties,
                    properties.OnExitActionProperties,
                    properties.CoresProperties
                }
                .SelectMany(x => x)
                .Select(x => x.Value)
                .OfType<IHasLinkedAuraIds>()
                .SelectMany(x => x.LinkedAuraIds)
                .ToArray();
        }, tabs);
    }

    /// <summary>
    /// Only the list is new; the property objects are the caller's own, and they get new ids, names
    /// or links in place.
    /// </summary>
    public async Task<OverlayAuraProperties[]> ResolveConflictsFor(IEnumerable<OverlayAuraProperties> auras, ConflictResolution resolution)
    {
        var auraList = new List<OverlayAuraProperties>(auras);
        auraList = AssignMissingIds(auraList);
        return (await ResolveConflicts(auraList, resolution)).ToArray();
    }

    /// <summary>
    /// The pause and the latch rental are held for the whole call and released on return or on
    /// exception.
    /// </summary>
    private AuraTabViewModel[] AddTabs(bool isUnsafe, List<OverlayAuraProperties> auraProperties)
    {
        using var pauseHandle = Pause();
        using var latchHandle = uiResourceLatch.Rent();
        if (!isUnsafe)
        {
            auraProperties = AssignMissingIds(auraProperties);
        }

        // Callers are expected to have resolved clashes already, for example through
        // ResolveConflictsFor, so any clash left here is treated as a bug.
        var existingAuras = FindConflicts(tabsById.Items, auraProperties).ToArray();
        if (existingAuras.Any())
        {
            throw new ArgumentException($"Aura Properties tries to update existing aura properties - it should never happen. Properties:\n{existingAuras.Select(x => new { x.auraProperties.Id, x.auraProperties.Name, x.existingAura.FullPath }).DumpToString()}");
        }

        // HasInvalidId also throws if the shared Default instance appears in the list.
        var unknownAuras = auraProperties.Where(HasInvalidId).ToArray();
        if (unknownAuras.Any())
        {
            throw new ArgumentException($"Aura provider tries to move some default aura properties - they should never be on list. Properties:\n{unknownAuras.Select(x => new { x.Id, x.Name, x.Path }).DumpToString()}");
        }

        var newTabs = new List<AuraTabViewModel>();
        // Every tab is created before any is added, so a failure in CreateTab leaves the cache
        // unchanged.
        foreach (var auraProperty in auraProperties)
        {
            try
            {
                var newTab = CreateTab(auraProperty);
                newTabs.Add(newTab);
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to add aura {auraProperty.Name}, properties:\n{auraProperty.DumpToTextRaw()}");
                throw new ApplicationException($"Failed to add aura {auraProperty.Name}", e);
            }
        }

        foreach (var newTab in newTabs)
        {
            Log.Debug($"[{newTab}] Adding new aura (total count {tabsById.Count})");
            tabsById.AddOrUpdate(newTab);
        }

        return newTabs.ToArray();
    }

    /// <summary>
    /// Mutates the items and returns the same list instance.
    /// </summary>
    private List<OverlayAuraProperties> AssignMissingIds(List<OverlayAuraProperties> auraProperties)
    {
        foreach (var item in auraProperties.Where(HasInvalidId))
        {
            var id = uniqueIdGenerator.Next();
            item.Id = id;
        }

        return auraProperties;
    }

    private static bool HasInvalidId(AuraModelProperties auraProperties)
    {
        // Checked by reference, so a separate copy of the default values passes this check.
        if (ReferenceEquals(auraProperties, OverlayAuraProperties.Default))
        {
            throw new ApplicationException("Default aura properties must never be processed");
        }

        return !auraProperties.IsValidId;
    }

    /// <summary>
    /// Lazy: each enumeration compares against the tabs as they are at that moment. When there is
    /// no match, FirstOrDefault on the result yields (null, null).
    /// </summary>
    private static IEnumerable<(OverlayAuraProperties auraProperties, AuraTabViewModel existingAura)> FindConflicts(IEnumerable<AuraTabViewModel> tabs, IEnumerable<OverlayAuraProperties> auras)
    {
        return auras
            .Select(x => new { auraProperties = x, existingAura = tabs.FirstOrDefault(tab => tab.Id == x.Id) })
            .Where(x => x.existingAura != null)
            .Select(x => (x.auraProperties, x.existingAura));
    }

    private async Task<List<OverlayAuraProperties>> ResolveConflicts(List<OverlayAuraProperties> auras, ConflictResolution resolution)
    {
        // As a starting mode, only None, Cancel, ReplaceDirectory and CreateOrUpdate are accepted;
        // the per-aura choices ReplaceAura, CopyAura and SkipAura are rejected.
        if (resolution != ConflictResolution.None && resolution is not (ConflictResolution.Cancel or ConflictResolution.ReplaceDirectory or ConflictResolution.CreateOrUpdate))
        {
            throw new ArgumentOutOfRangeException(nameof(resolution), resolution, "Unsupported conflict resolution mode");
        }

        return await ResolveConflicts(
            auras,
            async (aura, existingTab) =>
            {
                if (resolution != ConflictResolution.None)
                {
                    return resolution;
                }

                // The dialog returns the chosen element, and its value is the ConflictResolution
                // attached in AuraMoveConfirmationResponses.
                var userResult = (await messageBoxService.ShowMessageBox(
                        "Confirmation",
                        $"Tried to copy aura settings to {aura.FullPath}, but another aura exist in a different subfolder {existingTab.FullPath}, select an action",
                        "",
                        true,
                        AuraMoveConfirmationResponses))
                    .Item1.Value;
                return (ConflictResolution)userResult;
            },
            resolution);
    }

    private async Task<List<OverlayAuraProperties>> ResolveConflicts(
        List<OverlayAuraProperties> auras,
        Func<OverlayAuraProperties, AuraTabViewModel, Task<ConflictResolution>> conflictResolver,
        ConflictResolution resolution)
    {
        // Each pass takes the first remaining clash against the current cache. Every branch of the
        // switch removes that clash, either by dropping the tab, changing the aura id or dropping
        // the aura, so the loop ends once none is found.
        while (true)
        {
            var (aura, existingTab) = FindConflicts(tabsById.Items, auras).FirstOrDefault();
            if (aura == null && existingTab == null)
            {
                break;
            }

            var userResult = resolution == ConflictResolution.None
                ? await conflictResolver(aura, existingTab)
                : resolution;

            // These three choices become sticky for the rest of the batch. For example, if the
            // user picks Copy Aura on the first clash, they are asked again on the second; if they
            // then pick Cancel, the third is skipped without a prompt.
            if (userResult is ConflictResolution.CreateOrUpdate or ConflictResolution.ReplaceDirectory or ConflictResolution.Cancel)
            {
                Log.Debug($"User specified conflict resolution action: {userResult}");
                resolution = userResult;
            }

            switch (userResult)
            {
                case ConflictResolution.ReplaceAura:
                case ConflictResolution.ReplaceDirectory:
                    Log.Debug($"User requested replacement of aura {existingTab}");
                    // The incoming aura keeps its id and takes the removed tab's place once it is
                    // opened.
                    tabsById.Remove(existingTab);
                    break;
                case ConflictResolution.CopyAura:
                case ConflictResolution.CreateOrUpdate:
                {
                    var oldId = aura.Id;
                    var newId = uniqueIdGenerator.Next();
                    var oldName = aura.Name;
                    // The name changes only when both full paths are equal. For example, Foo
                    // clashing at the same path becomes "Foo - copy", while Foo in another folder
                    // keeps its name.
                    var newName = string.Equals(existingTab.FullPath, aura.FullPath) ? ToCopyName(oldName) : oldName;
                    Log.Debug($"Fixing Id conflict, original aura {aura.Name} X-{oldId}, new aura {newName} X-{newId}");
                    aura.Name = newName;
                    aura.Id = newId;
                    // Trigger, action and core links among auras in this batch are rewritten, so
                    // links between the incoming auras keep pointing at the renamed copy.
                    var fixedLinkedAuras = auras
                        .SelectMany(x => x.TriggerProperties.Concat(x.OnEnterActionProperties).Concat(x.WhileActiveActionProperties).Concat(x.OnExitActionProperties).Concat(x.CoresProperties))
                        .Select(x => x.Value)
                        .OfType<IHasLinkedAuraIds>()
                        .Where(x => x.LinkedAuraIds.Contains(oldId))
                        .ToArray();

                    foreach (var fixedAura in fixedLinkedAuras)
                    {
                        // The linked ids are copied to an array, oldId is swapped for newId, and
                        // the result is assigned back as a new immutable set.
                        var auraLinkedIds = fixedAura.LinkedAuraIds.ToArray();
                        auraLinkedIds.Replace(oldId, newId);
                        fixedAura.LinkedAuraIds = auraLinkedIds.ToImmutableHashSet();
                    }
                    break;
                }
                case ConflictResolution.SkipAura:
                case ConflictResolution.Cancel:
                    Log.Debug($"Aura {existingTab.FullPath} already exists, skipping {aura.Name}");
                    // Removing the aura from the returned list means it is never opened.
                    auras.Remove(aura);
                    break;
                default:
                    // Reached by any value the dialog or caller can yield that is not handled
                    // above, such as None.
                    throw new ArgumentOutOfRangeException(nameof(userResult), userResult, "Unknown error - failed to resolve conflict, no options matched");
            }
        }

        return auras;
    }

    /// <summary>
    /// Accepts a tab or any tree item, while DuplicateTab acts only on the aura and directory
    /// cases.
    /// </summary>
    private bool CanDuplicateTab(object item)
    {
        if (!(item is AuraTabViewModel))
        {
            return item is ITreeViewItemViewModel;
        }

        return true;
    }

    private bool CanUndoCloseTab()
    {
        return !closedAurasHistory.IsEmpty;
    }

    private void UndoCloseTab()
    {
        // Guarding here as well keeps PopBack from running on an empty buffer.
        if (!CanUndoCloseTab())
        {
            return;
        }

        var aura = closedAurasHistory.PopBack();
        // Reopening goes through AddTabs, so if another tab now holds the same id, this throws.
        OpenAuras(false, aura);
        // Re-evaluated so the command disables once the history is empty.
        UndoCloseTabCommand.RaiseCanExecuteChanged();
    }

    private bool CanCloseTab(object item)
    {
        if (!(item is AuraTabViewModel))
        {
            return item is ITreeViewItemViewModel;
        }

        return true;
    }

    /// <summary>
    /// Used for both aura names and folder paths.
    /// </summary>
    private static string ToCopyName(string name)
    {
        return name + " - copy";
    }

    /// <summary>
    /// Only the new value is used; it becomes the limiter's maximum.
    /// </summary>
    private void UpdatePauseController((int oldLifetime, int newLifetime) valueTuple)
    {
        slotLimiter.MaximumCount = valueTuple.newLifetime;
    }

    /// <summary>
    /// Goes through the limiter's Release so that pending reclaims absorb the permit.
    /// </summary>
    private void ReleaseSlot()
    {
        slotLimiter.Release();
    }

    private async Task DuplicateTab(object item)
    {
        if (!CanDuplicateTab(item))
        {
            return;
        }

        // Cloned, so renaming and re-pathing below do not touch the source auras.
        var auras = propertiesMapper.CloneProperties(propertiesMapper.ToProperties(item));
        if (item is EyeAuraTreeViewItemViewModel || item is AuraTabViewModel)
        {
            Log.Debug($"SelectedItem is not a EyeDirectoryTreeViewItemViewModel, just a {item}");
        }
        else if (item is EyeDirectoryTreeViewItemViewModel directory)
        {
            // Counts every aura descendant of that type, not only the direct children.
            var childCount = directory.FindChildrenOfType<EyeAuraTreeViewItemViewModel>().Count();
            Log.Debug($"Selected directory: {directory.Path}, directory has {childCount} children");
            if (childCount > MaxDirectoryChildCount)
            {
                Log.Debug("Directory has too many children, asking for confirmation");
                var confirmed = await messageBoxService.ShowConfirmation(
                    "Too many auras to duplicate",
                    $"Aura directory '{directory.Path}' contains {"child aura".ToQuantity(childCount, ShowQuantityAs.Numeric)}, which is a lot to duplicate at once, continue?");
                if (!confirmed)
                {
                    Log.Debug("Duplicate command was canceled by user");
                    return;
                }

                Log.Debug("Duplicate command was confirmed by user");
            }

            var sourcePath = directory.Path;
            // The folder is created only after any confirmation, so cancelling leaves no empty
            // copy folder.
            var newDirectory = auraTreeService.CreateFolder(ToCopyName(sourcePath));
            foreach (var aura in auras)
            {
                // Paths are rebased by prefix. For example, with source "A/B" and a new folder
                // path "A/B - copy", the path "A/B/C" becomes "A/B - copy/C".
                if (aura.Path != null && aura.Path.StartsWith(sourcePath))
                {
                    aura.Path = newDirectory.Path + aura.Path.Substring(sourcePath.Length);
                }
            }
        }

        // CreateOrUpdate never prompts; every id clash becomes a renamed copy with a new id and
        // updated links.
        var fixedAuras = await ResolveConflictsFor(auras, ConflictResolution.CreateOrUpdate);
        var newTabs = OpenAuras(false, fixedAuras);
        if (newTabs.Length > 0)
        {
            // Selects the first opened copy in the tree.
            auraTreeService.SelectedValue = newTabs.First();
        }
    }

    private async Task CloseTab(object item)
    {
        // Disposed on every exit, including the early return below.
        using var benchmark = new BenchmarkTimer($"Closing {item}");
        if (!CanCloseTab(item))
        {
            return;
        }

        switch (item)
        {
            case AuraTabViewModel tab:
                // RemoveTab is given the tab view model, so tree items are first unwrapped through
                // Value.
                RemoveTab(tab);
                benchmark.Step($"Removing {tab}");
                break;
            case EyeAuraTreeViewItemViewModel treeItem:
                RemoveTab(treeItem.Value);
                benchmark.Step($"Removing tree item {treeItem}");
                break;
            case EyeDirectoryTreeViewItemViewModel directory:
            {
                var allChildren = directory.FindChildrenOfType<EyeAuraTreeViewItemViewModel>().Select(x => x.Value).ToArray();
                benchmark.Step($"Found {allChildren.Length} children in target aura directory");
                if (!allChildren.Any())
                {
                    // An empty directory is dropped by clearing its Parent, with no prompt.
                    directory.Parent = null;
                    break;
                }

                var userConfirmation = await messageBoxService.ShowConfirmation(
                    "Confirm folder cleanup?",
                    $"Confirm that all child items of {directory.Path} ({"aura".ToQuantity(allChildren.Length, ShowQuantityAs.Numeric)}) should be removed");
                // Declining leaves the directory and all its auras in place.
                if (!userConfirmation)
                {
                    break;
                }

                foreach (var child in allChildren)
                {
                    RemoveTab(child);
                    benchmark.Step($"Removing {child}");
                }

                // The directory itself is dropped only after each child has been removed.
                directory.Parent = null;
                benchmark.Step($"All items of {directory} were successfully deleted");
                break;
            }
            default:
                // Reached by tree items that pass CanCloseTab but are none of the three types
                // above.
                throw new ArgumentOutOfRangeException($"Unsupported item: {item}");
        }
    }

    private sealed partial class ConcurrencyLimiter : DisposableReactiveObject
    {
        private readonly SemaphoreSlim semaphore;
        private readonly CancellationTokenSource cancellationTokenSource;
        private int maximumCount;
        private int pendingReclaimCount;

        /// <summary>
        /// Counts only permits free in the semaphore; pending reclaims are not subtracted.
        /// </summary>
        public int CurrentCount => semaphore.CurrentCount;

        public int MaximumCount
        {
            get => maximumCount;
            set
            {
                // The lock on the semaphore object keeps maximumCount and pendingReclaimCount
                // consistent with Release.
                lock (semaphore)
                {
                    // Raising the limit first cancels pending reclaims and hands out the rest of
                    // the extra permits at once, for example 2 to 5 releases 3. Lowering it cannot take back permits already held, so the
                    // shortfall is added to pendingReclaimCount instead, for example 4 to 2 adds
                    // 2.
                    var diff = value - maximumCount;
                    maximumCount = value;
                    if (diff > 0)
                    {
                        var reclaimed = Math.Min(diff, pendingReclaimCount);
                        pendingReclaimCount -= reclaimed;
                        diff -= reclaimed;
                        if (diff > 0)
                        {
                            semaphore.Release(diff);
                        }
                    }
                    else
                    {
                        // Here diff is zero or negative, so subtracting it raises or keeps
                        // pendingReclaimCount.
                        pendingReclaimCount -= diff;
                    }
                    // Monitor.Pulse must be called while holding the lock on the same object,
                    // which is why it sits inside this block.
                    Monitor.Pulse(semaphore);
                }
            }
        }

        /// <summary>
        /// Returns the semaphore count after the call; when a reclaim is consumed, that count is
        /// unchanged.
        /// </summary>
        public int Release()
        {
            lock (semaphore)
            {
                if (pendingReclaimCount > 0)
                {
                    pendingReclaimCount--;
                    return semaphore.CurrentCount;
                }

                return semaphore.Release();
            }
        }

        /// <summary>
        /// Releases straight to the semaphore without the lock and without consulting
        /// pendingReclaimCount.
        /// </summary>
        public int ReleaseCount(int count)
        {
            return semaphore.Release(count);
        }

        /// <summary>
        /// Blocks with no timeout or cancellation.
        /// </summary>
        public void Wait()
        {
            semaphore.Wait();
        }

        public void WaitCancellable(CancellationToken cancellationToken)
        {
            // Throws OperationCanceledException if the token is cancelled before a permit is
            // granted.
            semaphore.Wait(cancellationToken);
        }

        private void NotifyWaiters()
        {
            // Monitor.PulseAll also needs the lock held, so it is taken here.
            lock (semaphore)
            {
                Monitor.PulseAll(semaphore);
            }
        }
    }
}
