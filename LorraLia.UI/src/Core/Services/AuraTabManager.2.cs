/*
 * Keeps the open aura tabs in a cache keyed by string, and opens, closes, duplicates and imports
 * them while the shared launch latch is paused. Imported property sets first get ids where they
 * lack a valid one. Clashes with tabs already in the cache are then resolved one at a time, either
 * with a fixed choice or by asking the user, and AddTab validates the rest and adds their view
 * models. Duplicate and CloseTab choose what to do by the kind of item: an aura, an aura tree item
 * or a directory. A nested gate wraps a semaphore whose capacity can be changed while slots are
 * held, and AcquireTabsLock hands out a disposable that returns one slot.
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
using PoeShared.Dialogs.Services;
using PoeShared.Dialogs.ViewModels;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI;

namespace LorraLia.UI.Core.Services
{
    internal sealed partial class AuraTabManager : CloseableReactiveObject,
        IAuraTabManager, ISharedContext, IPauseController
    {
        private static readonly IFluentLog Log = typeof(AuraTabManager).PrepareLogger();
        /// <summary>
        /// Duplicating a directory asks for confirmation only when it holds strictly more aura tree
        /// items than this value.
        /// </summary>
        private static readonly int DuplicateConfirmationThreshold;
        private static readonly int DefaultConcurrency;
        /// <summary>
        /// These buttons are shown in the conflict dialog, and the value of the chosen button is
        /// cast straight back to ConflictResolution, so each value must map to a member of that
        /// enum.
        /// </summary>
        private static readonly MessageBoxElement[] ConflictResolutionButtons;

        /// <summary>
        /// UndoCloseTab takes properties from the back of this buffer, so the most recently stored
        /// tab is the first one reopened.
        /// </summary>
        private readonly CircularBuffer<OverlayAuraProperties> closedTabs;
        private readonly IUiSharedResourceLatch launchPauseProvider;
        private readonly AuraTreeController tabRoot;
        private readonly IMessageBoxService messageBoxService;
        private readonly AuraItemResolver auraItemResolver;
        private readonly IUniqueIdGenerator uidGenerator;
        private readonly IFactory<AuraEditorViewModel, OverlayAuraProperties> auraTabFactory;
        /// <summary>
        /// The open tabs live here; clashes are found by comparing a new property set's Id with the
        /// Id of each cached view model.
        /// </summary>
        private readonly SourceCache<AuraViewModel, string> tabsSource;
        /// <summary>
        /// This gate throttles AcquireTabsLock; its capacity follows the second value passed to
        /// UpdateMaximumCount.
        /// </summary>
        private readonly ConcurrencyGate tabsGate;

        public CommandWrapper UndoCloseTabCommand { get; }

        public CommandWrapper CloseTabCommand { get; }

        public CommandWrapper DuplicateTabCommand { get; }

        /// <summary>
        /// The call blocks until a slot is free, and a cancelled token throws
        /// OperationCanceledException from SemaphoreSlim.Wait with no slot taken. Disposing the
        /// result gives the slot back through ReleaseMany, which may swallow it if the capacity was
        /// lowered in the meantime.
        /// </summary>
        public IDisposable AcquireTabsLock(CancellationToken cancellationToken)
        {
            tabsGate.WaitForSlot(cancellationToken);
            return Disposable.Create(ReleaseTabsLock);
        }

        public IDisposable Pause()
        {
            return launchPauseProvider.Pause();
        }

        public IComplexAuraTrigger SystemTrigger { get; }

        public IObservableCache<AuraViewModel, string> TabListById { get; }

        public IObservableCache<IAuraViewModel, string> AurasById { get; }

        public ReadOnlyObservableCollection<IAuraViewModel> AuraList { get; }

        /// <summary>
        /// The array is copied into a new list because AddTab may replace the list, but the
        /// property objects are shared and can have their Id set in place.
        /// </summary>
        public AuraViewModel[] OpenAuras(bool ensureRunning, params OverlayAuraProperties[] overlays)
        {
            return AddTab(ensureRunning, new List<OverlayAuraProperties>(overlays));
        }

        public bool IsPaused => launchPauseProvider.IsPaused;

        /// <summary>
        /// Linked ids are gathered from all five property lists of each aura (trigger, three action
        /// phases and cores), keeping only values that implement IHasLinkedAuraIds.
        /// </summary>
        public AuraViewModel[] GetLinkedAuras(params AuraViewModel[] auras)
        {
            return FindLinkedAuras(x =>
            {
                var properties = x.Properties;
                return new IList<PoeConfigMetadata<IAuraProperties>>[]
                    {
                        properties.TriggerProperties,
                        properties.OnEnterActionProperties,
                        properties.WhileActiveActionProperties,
                        properties.OnExitActionProperties,
                        properties.CoresProperties
                    }
                    .SelectMany(y => y)
                    .Select(y => y.Value)
                    .OfType<IHasLinkedAuraIds>()
                    .SelectMany(y => y.LinkedAuraIds)
                    .ToArray();
            }, auras);
        }

        /// <summary>
        /// Ids are generated before conflicts are resolved, so every item has an id to match
        /// against the cache. Both steps change the caller's objects in place.
        /// </summary>
        public async Task<OverlayAuraProperties[]> PrepareForImport(IEnumerable<OverlayAuraProperties> auraProperties, ConflictResolution conflictResolution)
        {
            var result = new List<OverlayAuraProperties>(auraProperties);
            result = GenerateIdIfMissing(result);
            result = await ResolveConflicts(result, conflictResolution);
            return result.ToArray();
        }

        private AuraViewModel[] AddTab(bool ensureRunning, List<OverlayAuraProperties> auraProperties)
        {
            // The pause and the rented latch are held for the whole batch and released even when
            // validation throws.
            using (Pause())
            using (launchPauseProvider.Rent())
            {
                // When ensureRunning is false, ids are not generated, so any item without a valid
                // id is rejected by the check below.
                if (ensureRunning)
                {
                    auraProperties = GenerateIdIfMissing(auraProperties);
                }

                // Both checks run before any view model is built, so a rejected batch leaves the
                // cache unchanged.
                var alreadyExists = JoinWithExisting(tabsSource.Items, auraProperties).ToArray();
                if (alreadyExists.Any())
                {
                    var formatted = alreadyExists.Select(x => new { AuraId = x.auraProperties.Id, AuraName = x.auraProperties.Name, AlreadyExisting = x.existingAura.FullPath });
                    throw new ArgumentException($"Attempt to create object with non unique primary key, e.g.\r\n{formatted.DumpToString()}");
                }
                var invalidItems = auraProperties.Where(HasInvalidId).ToArray();
                if (invalidItems.Any())
                {
                    var duplicates = invalidItems.Select(x => new { AuraId = x.Id, AuraName = x.Name, Path = x.Path });
                    throw new ArgumentException($"New aura has Id different from default, e.g\r\n{duplicates.DumpToString()}");
                }

                // All view models are built before any is added, so a failure while building one
                // stops the whole batch from reaching the cache.
                var results = new List<AuraViewModel>();
                foreach (var tabTemplate in auraProperties)
                {
                    try
                    {
                        var result = AddTabInternal(tabTemplate);
                        results.Add(result);
                    }
                    catch (Exception e)
                    {
                        Log.Warn($"Failed to create tab {tabTemplate.Name}, template: {tabTemplate.DumpToTextRaw()}");
                        throw new ApplicationException($"Failed to create tab {tabTemplate.Name}", e);
                    }
                }

                foreach (var viewModel in results)
                {
                    Log.Debug($"TabCreated: {viewModel}, total count: {tabsSource.Count}");
                    tabsSource.AddOrUpdate(viewModel);
                }
                return results.ToArray();
            }
        }

        /// <summary>
        /// The list is changed in place and the same instance is returned.
        /// </summary>
        private List<OverlayAuraProperties> GenerateIdIfMissing(List<OverlayAuraProperties> auraProperties)
        {
            foreach (var item in auraProperties.Where(HasInvalidId))
            {
                item.Id = uidGenerator.Next();
            }

            return auraProperties;
        }

        /// <summary>
        /// The shared Default template is compared with == and throws here, so the id generator
        /// never assigns an Id to it.
        /// </summary>
        private static bool HasInvalidId(AuraModelProperties x)
        {
            if (x == OverlayAuraProperties.Default)
            {
                throw new ApplicationException("BUG - default template");
            }
            return !x.IsValidId;
        }

        /// <summary>
        /// Each property set is matched by Id against the given auras with a linear search. Only
        /// the sets that have a match are yielded, as (imported, existing) pairs, and the sequence
        /// is lazy.
        /// </summary>
        private static IEnumerable<(OverlayAuraProperties auraProperties, AuraViewModel existingAura)> JoinWithExisting(
            IEnumerable<AuraViewModel> auras, IEnumerable<OverlayAuraProperties> auraProperties)
        {
            return auraProperties.Select(x => new { auraProperties = x, existingAura = auras.FirstOrDefault(a => a.Id == x.Id) })
                .Where(x => x.existingAura != null)
                .Select(x => (x.auraProperties, x.existingAura));
        }

        /// <summary>
        /// Only Unknown or the three "Any" choices are accepted; Unknown means each conflict is put
        /// to the user.
        /// </summary>
        private async Task<List<OverlayAuraProperties>> ResolveConflicts(List<OverlayAuraProperties> auraProperties, ConflictResolution conflictResolution)
        {
            if (conflictResolution != ConflictResolution.Unknown &&
                conflictResolution is not (ConflictResolution.UseAnyExisting or ConflictResolution.UseAnyImported or ConflictResolution.DuplicateAny))
            {
                throw new ArgumentOutOfRangeException(nameof(conflictResolution), conflictResolution, "Conflict resolution is not in valid range");
            }

            return await ApplyConflicts(auraProperties, RequestConflictResolution, conflictResolution);

            async Task<ConflictResolution> RequestConflictResolution(OverlayAuraProperties importedAura, AuraViewModel existingAura)
            {
                if (conflictResolution != ConflictResolution.Unknown)
                {
                    return conflictResolution;
                }

                var result = await messageBoxService.ShowMessageBox(
                    "Conflict",
                    $"Imported aura '{importedAura.FullPath}' conflicts with existing aura '{existingAura.FullPath}'",
                    "",
                    true,
                    ConflictResolutionButtons);
                // The dialog result's value is cast to ConflictResolution without any range check.
                return (ConflictResolution) result.Item1.Value;
            }
        }

        private async Task<List<OverlayAuraProperties>> ApplyConflicts(
            List<OverlayAuraProperties> unprocessedAuras,
            Func<OverlayAuraProperties, AuraViewModel, Task<ConflictResolution>> conflictResolutionProvider,
            ConflictResolution conflictResolution)
        {
            // No match gives a default tuple with both values null, which ends the loop. Each
            // branch below removes the current clash, so the pairs are joined again from scratch
            // after every step.
            var (importedAura, duplicateAura) = JoinWithExisting(tabsSource.Items, unprocessedAuras).FirstOrDefault();
            while (importedAura != null || duplicateAura != null)
            {
                var resolution = conflictResolution != ConflictResolution.Unknown
                    ? conflictResolution
                    : await conflictResolutionProvider(importedAura, duplicateAura);
                // An "Any" answer becomes the fixed choice. For example, if the user picks
                // DuplicateAny on the first of three clashes, the other two are duplicated without
                // asking.
                if (resolution is ConflictResolution.DuplicateAny or ConflictResolution.UseAnyImported or ConflictResolution.UseAnyExisting)
                {
                    Log.Debug($"One of potential resolutions provided ({resolution}), rewriting final resolution from Current to it");
                    conflictResolution = resolution;
                }

                switch (resolution)
                {
                    // The existing tab is taken out of the cache, so the imported item keeps its
                    // Id and no longer clashes.
                    case ConflictResolution.UseImported:
                    case ConflictResolution.UseAnyImported:
                        Log.Debug($"Removing imported aura: {duplicateAura}");
                        tabsSource.Remove(duplicateAura);
                        break;
                    // The imported item gets a new id, and its name gets a suffix only when both
                    // full paths are equal. For example, two items at "Folder/Aura" leave the
                    // import named "Aura (conflicting)".
                    case ConflictResolution.Duplicate:
                    case ConflictResolution.DuplicateAny:
                        var id = importedAura.Id;
                        var renamed = string.Equals(duplicateAura.FullPath, importedAura.FullPath)
                            ? AppendSuffix(importedAura.Name)
                            : importedAura.Name;
                        var newId = uidGenerator.Next();
                        Log.Debug($"Renaming imported object, old value: {importedAura.Name}:{importedAura.Id}, new value: {renamed}:{newId}");
                        importedAura.Id = newId;
                        importedAura.Name = renamed;
                        // Links in the imported batch that pointed at the old id are moved to the
                        // new id. The trigger, action and core lists are scanned, as in GetLinkedAuras.
                        var dependantData = unprocessedAuras.SelectMany(x => x.TriggerProperties.Concat(x.OnEnterActionProperties).Concat(x.WhileActiveActionProperties).Concat(x.OnExitActionProperties).Concat(x.CoresProperties)).Select(x => x.Value).OfType<IHasLinkedAuraIds>().Where(x => x.LinkedAuraIds.Contains(id)).ToArray();
                        // Each link set is copied to an array, edited and stored back as a new
                        // immutable set, so the property is assigned a new instance.
                        for (var index = 0; index < dependantData.Length; index++)
                        {
                            var config = dependantData[index];
                            var newLinks = config.LinkedAuraIds.ToArray();
                            newLinks.Replace(id, newId);
                            config.LinkedAuraIds = newLinks.ToImmutableHashSet();
                        }

                        break;
                    // The imported item is dropped from the batch, and the existing tab stays
                    // unchanged.
                    case ConflictResolution.UseExisting:
                    case ConflictResolution.UseAnyExisting:
                        Log.Debug($"Existing aura '{duplicateAura.FullPath}' will be overwritten by imported aura '{importedAura.Name}'");
                        unprocessedAuras.Remove(importedAura);
                        break;
                    // Unknown, and any value the dialog returns that is not handled above, end up
                    // here.
                    default:
                        throw new ArgumentOutOfRangeException(nameof(resolution), resolution, "Unhandled switch case");
                }

                (importedAura, duplicateAura) = JoinWithExisting(tabsSource.Items, unprocessedAuras).FirstOrDefault();
            }

            // The caller gets back the same list instance, minus any items that were dropped.
            return unprocessedAuras;
        }

        private bool IsValidTabItem(object item)
        {
            return item is AuraViewModel || item is ITreeViewItemViewModel;
        }

        private bool CanUndoCloseTab()
        {
            return !closedTabs.IsEmpty;
        }

        /// <summary>
        /// The tab is reopened with ensureRunning false, so the stored properties must still carry
        /// a valid id that no open tab uses, or AddTab throws.
        /// </summary>
        private void UndoCloseTab()
        {
            if (!CanUndoCloseTab())
            {
                return;
            }

            var tabProperties = closedTabs.PopBack();
            OpenAuras(false, tabProperties);
            // The command's state is refreshed so the undo action disables once the buffer is
            // empty.
            UndoCloseTabCommand.RaiseCanExecuteChanged();
        }

        private bool CanCloseTabItem(object item)
        {
            return item is AuraViewModel || item is ITreeViewItemViewModel;
        }

        /// <summary>
        /// The same suffix is used both for renamed auras and for duplicated directory paths.
        /// </summary>
        private static string AppendSuffix(string value)
        {
            return value + " (conflicting)";
        }

        /// <summary>
        /// Only the second value of the pair is used; the first is ignored.
        /// </summary>
        private void UpdateMaximumCount((int, int) counts)
        {
            tabsGate.MaximumCount = counts.Item2;
        }

        private void ReleaseTabsLock()
        {
            tabsGate.Release();
        }

        private async Task Duplicate(object item)
        {
            if (!IsValidTabItem(item))
            {
                return;
            }

            // The auras are exported before the branches run, so the path changes below act on the
            // exported copies and not on the live tabs.
            var auraProperties = auraItemResolver.ExportAuras(auraItemResolver.GetAuras(item));
            if (item is EyeAuraTreeViewItemViewModel || item is AuraViewModel)
            {
                Log.Debug($"[DuplicateTab] Tab duplicated: {item}");
            }
            else if (item is EyeDirectoryTreeViewItemViewModel directory)
            {
                var tabsCount = directory.FindChildrenOfType<EyeAuraTreeViewItemViewModel>().Count();
                Log.Debug($"[DuplicateDirectory] Found {tabsCount} for directory {directory.Path}");
                if (tabsCount > DuplicateConfirmationThreshold)
                {
                    Log.Debug("[DuplicateDirectory] Requesting confirmation");
                    var result = await messageBoxService.ShowConfirmation(
                        "Confirmation",
                        $"Directory '{directory.Path}' has {Humanizer.ToQuantityExtensions.ToQuantity("tab", tabsCount, Humanizer.ShowQuantityAs.Numeric)}. Duplicate all?");
                    if (!result)
                    {
                        Log.Debug("[DuplicateDirectory] User refused");
                        return;
                    }
                    Log.Debug("[DuplicateDirectory] User decided to continue");
                }

                // Paths under the source directory are moved under the path returned by the new
                // directory. For example, with source "A/B" and target "A/B (conflicting)", the
                // path "A/B/C" becomes "A/B (conflicting)/C".
                var source = directory.Path;
                var target = tabRoot.CreateDirectory(AppendSuffix(source));
                foreach (var properties in auraProperties)
                {
                    if (properties.Path != null && properties.Path.StartsWith(source))
                    {
                        properties.Path = target.Path + properties.Path.Substring(source.Length);
                    }
                }
            }

            // Every exported copy still has its original's id, so DuplicateAny gives each one a
            // new id without asking. Inside a duplicated directory the paths have already changed,
            // so the names get no suffix.
            var imported = await PrepareForImport(auraProperties, ConflictResolution.DuplicateAny);
            var created = OpenAuras(false, imported);
            // The first new tab is selected so the user lands on the copy.
            if (created.Any())
            {
                tabRoot.SelectedValue = created.First();
            }
        }

        /// <summary>
        /// The benchmark records a step after each removal, which makes slow removals inside large
        /// directories visible.
        /// </summary>
        private async Task CloseTab(object item)
        {
            using var benchmark = new BenchmarkTimer($"Closing {item}", null, nameof(CloseTab));
            if (!CanCloseTabItem(item))
            {
                return;
            }

            if (item is AuraViewModel aura)
            {
                RemoveAura(aura);
                benchmark.Step($"Removed aura {aura}");
            }
            else if (item is EyeAuraTreeViewItemViewModel auraItem)
            {
                RemoveAura(auraItem.Value);
                benchmark.Step($"Removed aura item {auraItem}");
            }
            else if (item is EyeDirectoryTreeViewItemViewModel directory)
            {
                var aurasToRemove = directory.FindChildrenOfType<EyeAuraTreeViewItemViewModel>().Select(x => x.Value).ToArray();
                benchmark.Step($"Found {aurasToRemove.Length} auras in directory");
                // An empty directory is detached without asking for confirmation.
                if (aurasToRemove.Any())
                {
                    var result = await messageBoxService.ShowConfirmation(
                        "Confirmation",
                        $"Directory '{directory.Path}' has {Humanizer.ToQuantityExtensions.ToQuantity("aura", aurasToRemove.Length, Humanizer.ShowQuantityAs.Numeric)}. Remove all?");
                    if (!result)
                    {
                        return;
                    }

                    foreach (var auraToRemove in aurasToRemove)
                    {
                        RemoveAura(auraToRemove);
                        benchmark.Step($"Removed aura {auraToRemove}");
                    }
                    // The directory is detached from the tree by clearing its Parent once all its
                    // auras are removed.
                    directory.Parent = null;
                    benchmark.Step($"Removed directory {directory}");
                }
                else
                {
                    directory.Parent = null;
                }
            }
            else
            {
                // Tree items that pass the guard but are neither aura items nor directories end up
                // here.
                throw new ArgumentOutOfRangeException($"Unsupported item {item}");
            }
        }

        /// <summary>
        /// Wraps a SemaphoreSlim whose capacity can be raised or lowered while slots are held.
        /// Lowering the capacity is not taken from the semaphore at once; it is recorded as pending
        /// and paid off as slots are released.
        /// </summary>
        private sealed class ConcurrencyGate : DisposableReactiveObject
        {
            private readonly SemaphoreSlim semaphore;
            private readonly CancellationTokenSource cancellationTokenSource;
            private int maximumCount;
            /// <summary>
            /// This counts released slots that must be swallowed instead of returned to the
            /// semaphore, because the capacity was lowered while those slots were in use.
            /// </summary>
            private int pendingReductions;

            public int CurrentCount => semaphore.CurrentCount;

            public int MaximumCount
            {
                get => maximumCount;
                // Example: with a capacity of 4 and all slots held, setting 2 gives a delta of -2
                // and pendingReductions 2, so the next two releases are swallowed. If the capacity
                // is raised to 3 before then, the increase of 1 first cancels one pending
                // reduction and nothing is released.
                set
                {
                    lock (semaphore)
                    {
                        var delta = value - maximumCount;
                        maximumCount = value;
                        if (delta > 0)
                        {
                            var offset = Math.Min(delta, pendingReductions);
                            pendingReductions -= offset;
                            delta -= offset;
                            if (delta > 0)
                            {
                                semaphore.Release(delta);
                            }
                        }
                        else
                        {
                            pendingReductions -= delta;
                        }
                        // Monitor.Pulse needs the monitor to be held, which the lock above
                        // provides.
                        Monitor.Pulse(semaphore);
                    }
                }
            }

            public int Release()
            {
                return ReleaseMany(1);
            }

            /// <summary>
            /// After pending reductions have been taken off, at most the rest reaches
            /// SemaphoreSlim.Release. A count of zero with nothing pending reaches Release(0),
            /// which throws, so callers must pass a positive count.
            /// </summary>
            public int ReleaseMany(int count)
            {
                lock (semaphore)
                {
                    if (count > 0 && pendingReductions > 0)
                    {
                        var absorbed = Math.Min(count, pendingReductions);
                        pendingReductions -= absorbed;
                        count -= absorbed;
                        if (count == 0)
                        {
                            // When the whole count is swallowed, the current count is returned;
                            // nothing was released, so it equals what Release would have reported
                            // as the previous count.
                            return semaphore.CurrentCount;
                        }
                    }
                    return semaphore.Release(count);
                }
            }

            public void WaitForSlot()
            {
                semaphore.Wait();
            }

            /// <summary>
            /// Cancelling the token throws OperationCanceledException and takes no slot.
            /// </summary>
            public void WaitForSlot(CancellationToken cancellationToken)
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
