/*
 * Keeps a keyed cache of aura tab view models and changes it by adding batches of aura properties,
 * settling id conflicts with auras already registered, and duplicating or deleting single auras or
 * whole directories of the tree. Adding runs while the shared resource latch is both paused and
 * rented, and it checks every id before any controller is created or cached. Duplication first
 * calls PrepareAurasAsync, which assigns ids and settles conflicts, possibly through a message
 * box. It then calls AddAuras, which builds the controllers and pushes them into the cache. A
 * nested semaphore gate, exposed through AcquireGate, starts with no free slots, so callers block
 * until some slot is released.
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
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI;

namespace LorraLia.UI.Core.Services
{
    internal sealed partial class AuraTreeService : CloseableReactiveObject, IAuraTreeContext, ISharedContext, IPauseController
    {
        private static readonly IFluentLog Log;
        /// <summary>
        /// Only duplication of a directory asks for confirmation above this count; deleting a
        /// non-empty directory always asks.
        /// </summary>
        private static readonly int MaxAurasWithoutConfirmation;
        private static readonly int ClosedAuraHistorySize;
        /// <summary>
        /// The value of the pressed button is cast directly to ConflictResolution, so each button
        /// must carry a member that ApplyConflictResolution handles.
        /// </summary>
        private static readonly MessageBoxElement[] ConflictResolutionButtons;

        /// <summary>
        /// CanUndoClose enables the undo command only while this buffer holds at least one entry.
        /// </summary>
        private readonly CircularBuffer<OverlayAuraProperties> closedAuras;
        private readonly IUiSharedResourceLatch sharedResourceLatch;
        private readonly AuraTreeSelector treeSelector;
        private readonly IMessageBoxService messageBoxService;
        private readonly MainWindowState mainWindowState;
        private readonly IUniqueIdGenerator idGenerator;
        private readonly IFactory<OverlayAuraTreeViewModel, OverlayAuraProperties> overlayViewModelFactory;
        /// <summary>
        /// This is keyed by the aura id; FindExistingAuras compares incoming ids against its Items.
        /// </summary>
        private readonly SourceCache<AuraTreeItemViewModel, string> aurasSource;
        private readonly AuraSemaphoreGate gate;

        private readonly CommandWrapper undoCloseTabCommand;
        private readonly CommandWrapper closeTabCommand;
        private readonly CommandWrapper duplicateTabCommand;
        private readonly IComplexAuraTrigger systemTrigger;
        private readonly IObservableCache<AuraTreeItemViewModel, string> tabListById;
        private readonly IObservableCache<IAuraViewModel, string> aurasById;
        private readonly ReadOnlyObservableCollection<IAuraViewModel> auraList;
        public CommandWrapper UndoCloseTabCommand => undoCloseTabCommand;
        public CommandWrapper CloseTabCommand => closeTabCommand;
        public CommandWrapper DuplicateTabCommand => duplicateTabCommand;

        /// <summary>
        /// This blocks until the gate has a free slot, and the returned disposable gives that slot
        /// back. If the token is cancelled, Wait throws OperationCanceledException, no disposable
        /// is returned and nothing is released.
        /// </summary>
        public IDisposable AcquireGate(CancellationToken cancellationToken)
        {
            gate.WaitForSlotCancellable(cancellationToken);
            return Disposable.Create(ReleaseGate);
        }

        public IDisposable Pause()
        {
            return sharedResourceLatch.Pause();
        }

        public IComplexAuraTrigger SystemTrigger => systemTrigger;
        public IObservableCache<AuraTreeItemViewModel, string> TabListById => tabListById;
        public IObservableCache<IAuraViewModel, string> AurasById => aurasById;
        public ReadOnlyObservableCollection<IAuraViewModel> AuraList => auraList;

        /// <summary>
        /// The params array is copied into a new list, but the property objects are the caller's
        /// own, so any generated Ids are written onto them.
        /// </summary>
        public AuraTreeItemViewModel[] AddAuras(bool skipIdGeneration, params OverlayAuraProperties[] auras)
        {
            return AddAurasInternal(skipIdGeneration, new List<OverlayAuraProperties>(auras));
        }

        public bool IsPaused => sharedResourceLatch.IsPaused;

        public AuraTreeItemViewModel[] RemoveAuras(params AuraTreeItemViewModel[] auras)
        {
            // The selector passed here returns, for one aura, every id listed in the LinkedAuraIds
            // of its trigger, action and core entries whose value implements IHasLinkedAuraIds.
            // Entries of other types add nothing.
            return RemoveAurasWithLinked(x =>
            {
                var auraProperties = x.Properties;
                var result = new[]
                    {
                        auraProperties.TriggerProperties,
                        auraProperties.OnEnterActionProperties,
                        auraProperties.WhileActiveActionProperties,
                        auraProperties.OnExitActionProperties,
                        auraProperties.CoresProperties
                    }
                    .SelectMany(y => y)
                    .Select(y => y.Value)
                    .OfType<IHasLinkedAuraIds>()
                    .SelectMany(y => y.LinkedAuraIds)
                    .ToArray();
                return result;
            }, auras);
        }

        private AuraTreeItemViewModel[] AddAurasInternal(bool skipIdGeneration, List<OverlayAuraProperties> auras)
        {
            // Both scopes end in reverse order when the method returns or throws, so the pause and
            // the rent are released even when validation fails.
            using (Pause())
            using (sharedResourceLatch.Rent())
            {
                // With skipIdGeneration set, auras without a valid id are not repaired here; the
                // batch check below then rejects them.
                if (!skipIdGeneration)
                {
                    auras = AssignMissingIds(auras);
                }

                {
                    // A collision with an already cached aura rejects the whole batch before
                    // anything is created, and the message lists the new aura with the existing
                    // aura's full path.
                    var existingAuras = FindExistingAuras(aurasSource.Items, auras).ToArray();
                    if (existingAuras.Any())
                    {
                        var message = $"Cannot import new aura, some of the new auras are duplicating the existing ones by Id:\n" + existingAuras.Select(x => new { x.Item1.Id, x.Item1.Name, x.Item2.FullPath }).DumpToString();
                        throw new ArgumentException(message);
                    }
                }

                {
                    // This runs after ids are assigned, so it finds auras that still have no
                    // valid id and auras that share an id with another new aura.
                    var duplicatedIds = auras
                        .Where(x => HasInvalidId(x) || auras.Count(y => y.Id == x.Id) > 1)
                        .ToArray();
                    // Example: for incoming ids A, A and B, both A entries are listed and B is
                    // not.
                    if (duplicatedIds.Any())
                    {
                        var message = $"Cannot import new aura, there are multiple new auras are having the same Id:\n" + duplicatedIds.Select(x => new { x.Id, x.Name, x.Path }).DumpToString();
                        throw new ArgumentException(message);
                    }
                }

                {
                    // All controllers are built before any is cached, so an exception in
                    // CreateAuraController leaves aurasSource unchanged.
                    var results = new List<AuraTreeItemViewModel>();
                    foreach (var auraProperty in auras)
                    {
                        try
                        {
                            var auraController = CreateAuraController(auraProperty);
                            results.Add(auraController);
                        }
                        catch (Exception e)
                        {
                            // The payload is logged before the exception is wrapped, and the
                            // wrapped exception keeps the original as InnerException.
                            Log.Warn("Failed to add aura " + auraProperty.Name + " to Overlay service, payload: " + auraProperty.DumpToTextRaw());
                            throw new ApplicationException("Failed to add aura " + auraProperty.Name, e);
                        }
                    }

                    // Ids were already checked against the cache and against each other, so
                    // AddOrUpdate inserts each item as a new key.
                    foreach (var item in results)
                    {
                        Log.Debug($"Adding tab {item} to existing {aurasSource.Count} items");
                        aurasSource.AddOrUpdate(item);
                    }

                    return results.ToArray();
                }
            }
        }

        /// <summary>
        /// Objects are changed in place and the same list is returned. A Default instance makes
        /// HasInvalidId throw during this filter.
        /// </summary>
        private List<OverlayAuraProperties> AssignMissingIds(List<OverlayAuraProperties> auras)
        {
            foreach (var auraProperties in auras.Where(HasInvalidId))
            {
                var auraId = idGenerator.Next();
                auraProperties.Id = auraId;
            }

            return auras;
        }

        private static bool HasInvalidId(AuraModelProperties auraProperties)
        {
            // The shared Default instance is matched by reference and rejected outright, so it can
            // never receive an id.
            if (ReferenceEquals(auraProperties, OverlayAuraProperties.Default))
            {
                throw new ApplicationException("Overlay aura properties is Default");
            }
            return !auraProperties.IsValidId;
        }

        private static IEnumerable<(OverlayAuraProperties, AuraTreeItemViewModel)> FindExistingAuras(
            IEnumerable<AuraTreeItemViewModel> existing,
            IEnumerable<OverlayAuraProperties> auras)
        {
            // This query is lazy and does a linear search of the existing items for each incoming
            // aura. Every enumeration reads the current contents of the source, which the conflict
            // loop depends on.
            var result = auras
                .Select(auraProperties => new {auraProperties, existingAura = existing.FirstOrDefault(y => y.Id == auraProperties.Id)})
                .Where(x => x.existingAura != null)
                .Select(x => (x.auraProperties, x.existingAura));
            return result;
        }

        private bool CanDuplicateItem(object item)
        {
            // CloseItem accepts the same items.
            return item is AuraTreeItemViewModel || item is ITreeViewItemViewModel;
        }

        private bool CanUndoClose()
        {
            return !closedAuras.IsEmpty;
        }

        private bool CanCloseItem(object item)
        {
            return item is AuraTreeItemViewModel || item is ITreeViewItemViewModel;
        }

        private static string AppendCopySuffix(string name)
        {
            // Example: "Foo" becomes "Foo (copy)".
            return $"{name} (copy)";
        }

        private void UpdateGateLimit((int Item1, int Item2) limits)
        {
            // Only the second value of the tuple is used, as the new maximum.
            gate.MaximumCount = limits.Item2;
        }

        private void ReleaseGate()
        {
            gate.ReleaseSlot();
        }

        private async Task<OverlayAuraProperties[]> PrepareAurasAsync(IEnumerable<OverlayAuraProperties> auras, ConflictResolution resolution)
        {
            var results = new List<OverlayAuraProperties>(auras);
            // Ids are assigned before conflicts are checked, so an aura without an id gets a fresh
            // one and is only compared once it has that id.
            results = AssignMissingIds(results);
            results = await ResolveConflicts(results, resolution);
            return results.ToArray();
        }

        private async Task<List<OverlayAuraProperties>> ResolveConflicts(List<OverlayAuraProperties> auras, ConflictResolution resolution)
        {
            // Only ask and the three AndAsk modes get past this check; the plain replace, keep and
            // ignore modes arrive only as dialog answers.
            if (resolution != ConflictResolution.ask &&
                resolution is not (ConflictResolution.ignoreNewAndAsk or ConflictResolution.replaceExistingAndAsk or ConflictResolution.keepBothAndAsk))
            {
                throw new ArgumentOutOfRangeException(nameof(resolution), resolution, $"Unsupported conflict resolution mode (ConflictResolution.{resolution})");
            }

            return await ApplyConflictResolution(auras, async (auraProperties, existingAura) =>
            {
                // This branch is not reached from ApplyConflictResolution, which calls the
                // delegate only in ask mode.
                if (resolution != ConflictResolution.ask)
                {
                    return resolution;
                }

                var decision = await messageBoxService.ShowMessageBox(
                    "Cannot import Aura",
                    "Cannot import new aura " + auraProperties.FullPath + ": \nAura is already present in the application at " + existingAura.FullPath + "\nDo you want to replace it?",
                    "",
                    true,
                    ConflictResolutionButtons);
                return (ConflictResolution)decision.Item1.Value;
            }, resolution);
        }

        /// <summary>
        /// Each pass finds the first incoming aura that still collides with the cache and resolves
        /// it. Removing the existing aura, giving the new one a fresh id, or dropping the new one
        /// ends that collision, so the loop stops once FindExistingAuras yields nothing.
        /// </summary>
        private async Task<List<OverlayAuraProperties>> ApplyConflictResolution(
            List<OverlayAuraProperties> auras,
            Func<OverlayAuraProperties, AuraTreeItemViewModel, Task<ConflictResolution>> resolveConflict,
            ConflictResolution resolution)
        {
            while (true)
            {
                // The default of the tuple is (null, null), which is how the end of the conflicts
                // is detected.
                var (auraProperties, existingAura) = FindExistingAuras(aurasSource.Items, auras).FirstOrDefault();
                if (auraProperties == null && existingAura == null)
                {
                    break;
                }

                // The delegate is called only in ask mode; any other mode is applied to every
                // conflict without a prompt.
                var newResolution = resolution == ConflictResolution.ask
                    ? await resolveConflict(auraProperties, existingAura)
                    : resolution;

                // An AndAsk answer sticks for the rest of the batch. Example: three conflicts in
                // ask mode, and the user picks keepBothAndAsk on the first; the other two are then
                // kept both without any dialog. A plain keepBoth answer opens the dialog again at
                // the next conflict.
                if (newResolution is ConflictResolution.keepBothAndAsk or ConflictResolution.ignoreNewAndAsk or ConflictResolution.replaceExistingAndAsk)
                {
                    Log.Debug($"Using manual conflict resolution override: {newResolution}");
                    resolution = newResolution;
                }

                switch (newResolution)
                {
                    case ConflictResolution.replaceExisting:
                    case ConflictResolution.replaceExistingAndAsk:
                    {
                        Log.Debug($"Removing existing overlay controller {existingAura}");
                        // The existing aura is removed from the cache at once, so on the next pass
                        // the incoming aura no longer collides.
                        aurasSource.Remove(existingAura);
                        break;
                    }
                    case ConflictResolution.keepBoth:
                    case ConflictResolution.keepBothAndAsk:
                    {
                        var oldAuraId = auraProperties.Id;
                        var newId = idGenerator.Next();
                        var name = auraProperties.Name;
                        // The suffix is added only when the full paths are equal. Example: an
                        // existing "Dir/Foo" and an incoming "Dir/Foo" make the new one "Foo
                        // (copy)", while an incoming "Other/Foo" keeps its name.
                        var newName = string.Equals(existingAura.FullPath, auraProperties.FullPath) ? AppendCopySuffix(name) : name;
                        Log.Debug("Keeping both auras, renaming " + auraProperties.Name + " (Id: " + oldAuraId + ") to " + newName + " (Id: " + newId + ")");
                        auraProperties.Name = newName;
                        auraProperties.Id = newId;
                        // Links that point at the old id in the other incoming auras are moved to
                        // the new id, so a set of auras imported together stays linked to each
                        // other and not to the existing aura. Triggers, actions and cores are
                        // searched here.
                        var allAuras = auras
                            .SelectMany(x => new[]
                                {
                                    x.TriggerProperties,
                                    x.OnEnterActionProperties,
                                    x.WhileActiveActionProperties,
                                    x.OnExitActionProperties,
                                    x.CoresProperties
                                }
                                .SelectMany(y => y))
                            .Select(x => x.Value)
                            .OfType<IHasLinkedAuraIds>()
                            .Where(x => x.LinkedAuraIds.Contains(oldAuraId))
                            .ToArray();
                        for (var auraIdx = 0; auraIdx < allAuras.Length; auraIdx++)
                        {
                            var aura = allAuras[auraIdx];
                            // LinkedAuraIds is copied to an array, changed through Replace and
                            // stored back as a new immutable set.
                            var linkedIds = aura.LinkedAuraIds.ToArray();
                            linkedIds.Replace(oldAuraId, newId);
                            aura.LinkedAuraIds = linkedIds.ToImmutableHashSet();
                        }

                        break;
                    }
                    case ConflictResolution.ignoreNew:
                    case ConflictResolution.ignoreNewAndAsk:
                    {
                        Log.Debug("Existing aura " + existingAura.FullPath + " is already registered, skipping new aura " + auraProperties.Name);
                        // The conflicting aura is dropped from the incoming list, which is why the
                        // list and not a copy is returned.
                        auras.Remove(auraProperties);
                        break;
                    }
                    default:
                        // This throws for ask or any other value that is not a listed member, for
                        // example an unexpected button value.
                        throw new ArgumentOutOfRangeException(nameof(newResolution), newResolution, $"Unexpected conflict resolution state (ConflictResolution.{newResolution})");
                }
            }

            return auras;
        }

        private async Task DuplicateItem(object item)
        {
            if (!CanDuplicateItem(item))
            {
                return;
            }

            // The auras nested under the item are collected first, and their paths are changed
            // below for a directory.
            var aurasToDuplicate = mainWindowState.GetNestedAuras(mainWindowState.GetItemClose(item));
            if (item is EyeAuraTreeViewItemViewModel || item is AuraTreeItemViewModel)
            {
                Log.Debug($"Duplicating aura {item}");
            }
            else if (item is EyeDirectoryTreeViewItemViewModel directory)
            {
                var itemsToDuplicateCount = directory.FindChildrenOfType<EyeAuraTreeViewItemViewModel>().Count();
                Log.Debug($"Duplicating directory {directory.Path} containing {itemsToDuplicateCount} auras");
                // Example: with a threshold of 10, a directory of 12 auras asks first, while one
                // of 10 does not.
                if (itemsToDuplicateCount > MaxAurasWithoutConfirmation)
                {
                    Log.Debug("Total number of duplicated items exceeds the threshold, asking for confirmation");
                    var decision = await messageBoxService.ShowConfirmation(
                        "Confirmation of duplication",
                        "You're trying to duplicate directory '" + directory.Path + "' with many auras (" + "aura".ToQuantity(itemsToDuplicateCount, ShowQuantityAs.Numeric) + ").\nDo you want to continue?");
                    if (!decision)
                    {
                        Log.Debug("Total number of duplicated items exceeds the threshold and the duplication was cancelled");
                        return;
                    }
                    Log.Debug("Total number of duplicated items exceeds the threshold but the duplication was confirmed");
                }

                var directoryPath = directory.Path;
                // The unique path is built from "<directory> (copy)", so the copy gets a sibling
                // folder.
                var newPath = treeSelector.GetUniquePath(AppendCopySuffix(directoryPath));
                foreach (var childAura in aurasToDuplicate)
                {
                    if (childAura.Path != null && childAura.Path.StartsWith(directoryPath))
                    {
                        // The directory prefix is swapped and the rest is kept. Example:
                        // directoryPath "Folder", child path "Folder/Sub" and new path "Folder
                        // (copy)" give "Folder (copy)/Sub".
                        childAura.Path = newPath.Path + childAura.Path.Substring(directoryPath.Length);
                    }
                }
            }

            // The originals are still cached under the same ids, so keepBothAndAsk gives every
            // copy a new id and links the copies to each other. A single aura keeps its path and
            // gains " (copy)". Directory copies have a new path and keep their names.
            var duplicatedAuras = await PrepareAurasAsync(aurasToDuplicate, ConflictResolution.keepBothAndAsk);
            // Ids are valid at this point, and AddAuras checks them again inside the latch.
            var addedAuras = AddAuras(false, duplicatedAuras);
            // Selection is changed only when something was added, which is not the case for an empty folder.
            if (addedAuras.Any())
            {
                treeSelector.SelectedValue = addedAuras.First();
            }
        }

        private async Task CloseItem(object item)
        {
            // The timer is disposed when the method exits, covering the dialog wait and every
            // removal step.
            using var benchmark = new BenchmarkTimer($"Deleting {item}");
            if (!CanCloseItem(item))
            {
                return;
            }

            // Items that pass CanCloseItem but match none of these cases reach the default branch
            // and throw.
            switch (item)
            {
                case AuraTreeItemViewModel auraController:
                    CloseAura(auraController);
                    benchmark.Step($"Deleted {auraController}");
                    break;
                case EyeAuraTreeViewItemViewModel auraTreeItem:
                    CloseAura(auraTreeItem.Value);
                    benchmark.Step($"Deleted tree item {auraTreeItem}");
                    break;
                case EyeDirectoryTreeViewItemViewModel directory:
                    var itemsToDelete = directory.FindChildrenOfType<EyeAuraTreeViewItemViewModel>().Select(x => x.Value).ToArray();
                    benchmark.Step($"Found {itemsToDelete.Length} auras to delete");
                    // Any non-empty directory asks for confirmation, with no threshold; if the
                    // user declines, no aura is closed and the directory stays attached.
                    if (itemsToDelete.Any())
                    {
                        var decision = await messageBoxService.ShowConfirmation(
                            "Confirmation of delete",
                            "You're trying to delete directory '" + directory.Path + "' with many auras (" + "aura".ToQuantity(itemsToDelete.Length, ShowQuantityAs.Numeric) + ").\nDo you want to continue?");
                        if (!decision)
                        {
                            break;
                        }

                        foreach (var childAura in itemsToDelete)
                        {
                            CloseAura(childAura);
                            benchmark.Step($"Deleted {childAura}");
                        }

                        // Setting Parent to null takes the directory node out of the tree after
                        // its auras are closed.
                        directory.Parent = null;
                        benchmark.Step($"Removed directory '{directory}'");
                    }
                    else
                    {
                        // An empty directory is detached without a dialog.
                        directory.Parent = null;
                    }

                    break;
                default:
                    throw new ArgumentOutOfRangeException($"Unknown type: {item}");
            }
        }

        private sealed partial class AuraSemaphoreGate : DisposableReactiveObject
        {
            /// <summary>
            /// With an initial count of 0 and a maximum of int.MaxValue, no waiter goes ahead until
            /// Release adds slots, and Release does not hit the upper limit.
            /// </summary>
            private readonly SemaphoreSlim semaphore;
            private int maximumCount;
            private int pendingCount;
            private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

            public AuraSemaphoreGate()
            {
                semaphore = new SemaphoreSlim(0, int.MaxValue);
                // ProcessSlots runs on the thread pool, and its task is added to Anchors together
                // with this object's other resources.
                Task.Run(ProcessSlots).AddTo(Anchors);
                // When Anchors is disposed, PulseWaiters runs and wakes every thread waiting on
                // the semaphore object's monitor.
                Disposable.Create(PulseWaiters).AddTo(Anchors);
            }

            public int CurrentCount => semaphore.CurrentCount;

            public int MaximumCount
            {
                get => maximumCount;
                // A change notification is raised only when the value differs from the current
                // one.
                set => RaiseAndSetIfChanged(ref maximumCount, value);
            }

            public int ReleaseSlot()
            {
                // SemaphoreSlim.Release returns the count before the release.
                return semaphore.Release();
            }

            public int ReleaseSlots(int count)
            {
                return semaphore.Release(count);
            }

            public void WaitForSlot()
            {
                semaphore.Wait();
            }

            public void WaitForSlotCancellable(CancellationToken cancellationToken)
            {
                semaphore.Wait(cancellationToken);
            }

            private void PulseWaiters()
            {
                // Monitor.PulseAll must be called while holding the lock on the same object, which
                // is why the lock comes first.
                lock (semaphore)
                {
                    Monitor.PulseAll(semaphore);
                }
            }
        }
    }
}
