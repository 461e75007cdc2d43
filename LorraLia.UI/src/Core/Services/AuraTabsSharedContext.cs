/*
 * Keeps the open auras in a cache keyed by id and handles opening, importing, duplicating and
 * deleting them. Duplication shows the usual path: the item is serialized and deserialized into
 * fresh property objects, folder paths are rebased, then ImportAuras assigns missing ids and
 * resolves id conflicts against aurasById, and AddAuras builds the view models. Importing must
 * come before adding, because a non-silent add throws on any id that is invalid or already open.
 * Opening holds the shared UI latch paused for the whole batch. A nested limiter hands out
 * concurrency slots that callers release by disposing.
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
using LorraLia.UI.MainWindow.Services;
using LorraLia.UI.MainWindow.ViewModels;
using Humanizer;
using log4net;
using PoeShared.Modularity;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI;

namespace LorraLia.UI.Core.Services
{
    internal sealed partial class AuraTabsSharedContext : CloseableReactiveObject, AuraSystemServices, ISharedContext, IPauseController
    {
        private static readonly ILog Log;
        /// <summary>
        /// Above this many auras in a folder, duplicating it first asks the user for confirmation.
        /// </summary>
        private static readonly int MaximumSafeMassOperationsCount;
        private static readonly int MaximumRecentlyClosedTabsSize;
        /// <summary>
        /// Options offered in the conflict dialog; the value of the chosen option is cast straight
        /// to ConflictResolution.
        /// </summary>
        private static readonly MessageBoxOption[] ConflictResolutionOptions;

        /// <summary>
        /// A non-empty buffer is what enables undoing a closed tab.
        /// </summary>
        private readonly CircularBuffer<OverlayAuraProperties> recentlyClosedTabs;
        private readonly IUiSharedResourceLatch uiSharedResourceLatch;
        private readonly AuraTreeService auraTreeController;
        private readonly DialogService dialogService;
        private readonly AuraPropertiesStore auraPropertiesStore;
        private readonly IUniqueIdGenerator idGenerator;
        private readonly IFactory<AuraLoaderViewModel, OverlayAuraProperties> dataSourceFactory;

        /// <summary>
        /// The open auras by id: conflict checks read it, opening adds to it and Overwrite removes
        /// from it.
        /// </summary>
        private readonly SourceCache<AuraViewModel, string> aurasById;

        private readonly ConcurrencyLimiter concurrencyLimiter;

        public CommandWrapper UndoCloseTabCommand { get; }

        public CommandWrapper CloseTabCommand { get; }

        public CommandWrapper DuplicateTabCommand { get; }
        
        /// <summary>
        /// Blocks until the limiter grants a slot, or throws OperationCanceledException if the
        /// caller's token or the limiter's disposal cancels the wait; disposing the result returns
        /// the slot, and Disposable.Create runs that release at most once.
        /// </summary>
        public IDisposable AcquireConcurrencySlot(CancellationToken cancellationToken)
        {
            concurrencyLimiter.WaitWithToken(cancellationToken);

            return Disposable.Create(ReleaseConcurrencySlot);
        }

        public IDisposable Pause()
        {
            return uiSharedResourceLatch.Pause();
        }

        public IComplexAuraTrigger SystemTrigger { get;}

        public IObservableCache<AuraViewModel, string> TabListById { get; }

        public IObservableCache<IAuraViewModel, string> AurasById { get; }

        public ReadOnlyObservableCollection<IAuraViewModel> AuraList { get; }

        /// <summary>
        /// The array is copied into a list, but the property objects are shared, so ids assigned in
        /// silent mode are written onto the caller's instances.
        /// </summary>
        public AuraViewModel[] AddAuras(bool isSilent, params OverlayAuraProperties[] auraProperties)
        {
            return OpenAura(isSilent, new List<OverlayAuraProperties>(auraProperties));
        }

        public bool IsPaused => uiSharedResourceLatch.IsPaused;

        /// <summary>
        /// The selector gives, for each aura, every linked id found in its trigger, action and core
        /// settings; it casts each aura to IAuraModel&lt;OverlayAuraProperties&gt;, so other aura
        /// types throw InvalidCastException.
        /// </summary>
        public AuraViewModel[] GetDependentAuras(params AuraViewModel[] auras)
        {
            return FindLinkedAuras(
                x =>
                {
                    var properties = ((IAuraModel<OverlayAuraProperties>) x).Properties;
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
                },
                auras);
        }

        private AuraViewModel[] OpenAura(bool isSilent, List<OverlayAuraProperties> auraProperties)
        {
            // The pause and the rented latch are held for the whole batch and released in reverse
            // order when the method exits, including when it throws.
            using var lockRelease = Pause();
            using var queueRelease = uiSharedResourceLatch.Rent();

            if (isSilent)
            {
                // Silent calls replace invalid ids with generated ones; non-silent calls keep them
                // and fail at the check below.
                auraProperties = ResolveIdCollision(auraProperties);
            }

            // Each incoming id is compared only with auras already in aurasById; any match aborts
            // the batch before a view model is created.
            var groupedExistingAuras = FindConflicts(aurasById.Items, auraProperties).ToArray();
            if (groupedExistingAuras.Any())
            {
                var auraUpdateCollision = groupedExistingAuras.Select(x => new { x.Item1.Id, x.Item1.Name, ((IAuraViewModel) x.Item2).FullPath });
                throw new ArgumentException("Failed to update auras by id, there are duplicates in update list: " + auraUpdateCollision.DumpToString());
            }
            
            // After silent resolution this can only fail for non-silent calls; HasInvalidId also
            // throws outright if the shared Default instance slipped into the list.
            var notDefaultAuraProperties = auraProperties.Where(HasInvalidId).ToArray();

            if (notDefaultAuraProperties.Any())
            {
                throw new ArgumentException("Setting custom ids is not supported, list of properties: " + notDefaultAuraProperties.Select(x => new { x.Id, x.Name, x.Path }).DumpToString());
            }

            var openedAuras = new List<AuraViewModel>();
            // All view models are built first, so if one fails the exception ends the method and
            // none of the batch reaches aurasById.
            foreach (var aura in auraProperties)
            {
                try
                {
                    var item = OpenAura(aura);
                    openedAuras.Add(item);
                }
                catch (Exception e)
                {
                    Log.Warn($"Failed to open tab: {aura.Name}, config:\n{aura.DumpToTextRaw()}");
                    throw new ApplicationException($"Failed to open tab: {aura.Name}", e);
                }
            }

            // Each AddOrUpdate is a separate cache change, so subscribers see the auras arrive one
            // at a time.
            foreach (var newAura in openedAuras)
            {
                Log.Debug($"Adding aura to aurasById dictionary: {newAura}, current count of tabs: {aurasById.Count}");
                aurasById.AddOrUpdate(newAura);
            }
            return openedAuras.ToArray();
        }

        /// <summary>
        /// Works in place: the same list is returned and the ids are set on the existing property
        /// objects.
        /// </summary>
        private List<OverlayAuraProperties> ResolveIdCollision(List<OverlayAuraProperties> incomingOverlays)
        {
            foreach (var newTab in incomingOverlays.Where(HasInvalidId))
            {
                newTab.Id = idGenerator.Next();
            }

            return incomingOverlays;
        }

        /// <summary>
        /// The shared Default instance is treated as a broken state and throws, rather than being
        /// counted as an invalid id.
        /// </summary>
        private static bool HasInvalidId(AuraModelProperties auraProperties)
        {
            if (ReferenceEquals(auraProperties, OverlayAuraProperties.Default))
            {
                throw new ApplicationException("Invalid state - found default aura in auras to be opened");
            }

            return !auraProperties.IsValidId;
        }

        /// <summary>
        /// Lazily pairs each incoming property with the first open aura that has the same id.
        /// Example: incoming ids a and b with only b open gives one pair (b properties, b aura).
        /// Because it is lazy, each enumeration rescans the current cache and list.
        /// </summary>
        private static IEnumerable<(OverlayAuraProperties, AuraViewModel)> FindConflicts(IEnumerable<AuraViewModel> existingAuras, IEnumerable<OverlayAuraProperties> auraProperties)
        {
            return auraProperties
                .Select(
                    x => new
                    {
                        auraProperties = x,
                        existingAura = existingAuras.FirstOrDefault(y => ((IAuraViewModel) y).Id == x.Id)
                    })
                .Where(x => x.existingAura != null)
                .Select(x => (x.auraProperties, x.existingAura));
        }

        /// <summary>
        /// Prepares auras for opening, resolving conflicts with already opened ones
        /// </summary>
        /// <param name="auraProperties"></param>
        /// <param name="conflictResolution"></param>
        /// <returns>List of auras which have to be opened</returns>
        public async Task<OverlayAuraProperties[]> ImportAuras(IEnumerable<OverlayAuraProperties> auraProperties, ConflictResolution conflictResolution)
        {
            // The copied list lets Skip remove entries without touching the caller's sequence, but
            // ids and names are still changed on the caller's objects, and the result can be
            // shorter than the input.
            var items = new List<OverlayAuraProperties>(auraProperties);
            items = ResolveIdCollision(items);
            var resultAuras = await ResolveConflicts(items, conflictResolution);

            return resultAuras.ToArray();
        }

        private async Task<List<OverlayAuraProperties>> ResolveConflicts(List<OverlayAuraProperties> auraProperties, ConflictResolution conflictResolution)
        {
            // Only Ask or a latching *All strategy is accepted as the starting strategy;
            // single-item choices such as Skip are valid only as answers from the dialog.
            if (conflictResolution != ConflictResolution.Ask &&
                conflictResolution != ConflictResolution.SkipAll &&
                conflictResolution != ConflictResolution.OverwriteAll &&
                conflictResolution != ConflictResolution.RenameAll)
            {
                throw new ArgumentOutOfRangeException(nameof(conflictResolution), conflictResolution, "Unsupported conflict resolution");
            }

            Func<OverlayAuraProperties, AuraViewModel, Task<ConflictResolution>> resolveConflict = async (properties, existingAura) =>
            {
                if (conflictResolution != ConflictResolution.Ask)
                {
                    return conflictResolution;
                }

                var result = await dialogService.ShowMessageBox(
                    "Aura already exists",
                    "Aura " + properties.FullPath + " conflicts with already existing aura " + ((IAuraViewModel) existingAura).FullPath + ", what should be done?",
                    "",
                    true,
                    ConflictResolutionOptions);
                // The first item of the dialog result carries the chosen option, whose value must
                // be a ConflictResolution.
                return (ConflictResolution) result.Item1.Value;
            };
            return await ApplyConflictResolution(auraProperties, resolveConflict, conflictResolution);
        }

        private async Task<List<OverlayAuraProperties>> ApplyConflictResolution(
            List<OverlayAuraProperties> auraProperties,
            Func<OverlayAuraProperties, AuraViewModel, Task<ConflictResolution>> onConflict,
            ConflictResolution conflictResolution)
        {
            // Each pass resolves only the first remaining conflict, then rescans. Every branch
            // removes that conflict (the open aura is dropped, the id changes, or the incoming
            // entry is dropped), so the loop ends once no ids match.
            while (true)
            {
                var pair = FindConflicts(aurasById.Items, auraProperties).FirstOrDefault();

                // FirstOrDefault on a value tuple returns (null, null) when nothing conflicts.
                if (pair.Item1 == null && pair.Item2 == null)
                {
                    break;
                }

                var auraProps = pair.Item1; 
                var existingAura = pair.Item2; 

                ConflictResolution resolution;
                if (conflictResolution != ConflictResolution.Ask)
                {
                    resolution = conflictResolution;
                }
                else
                {
                    resolution = await onConflict(auraProps, existingAura);
                }

                // An *All answer latches: if the user picks SkipAll on the first conflict, every
                // later conflict is skipped without another dialog.
                if (
                    resolution == ConflictResolution.RenameAll
                    || resolution == ConflictResolution.OverwriteAll
                    || resolution == ConflictResolution.SkipAll)
                {
                    Log.Debug($"Setting latched conflict resolution strategy to {resolution}");
                    conflictResolution = resolution;
                }

                switch (resolution)
                {
                    case ConflictResolution.Overwrite:
                    case ConflictResolution.OverwriteAll:
                    {
                        Log.Debug($"Overwriting existing aura: {existingAura}");
                        // The open aura leaves the cache now, at import time, not when its
                        // replacement is opened later by AddAuras.
                        aurasById.Remove(existingAura);
                        break;
                    }
                    case ConflictResolution.Rename:
                    case ConflictResolution.RenameAll:
                    {
                        var oldId = auraProps.Id;
                        var newId = idGenerator.Next();
                        var newName = auraProps.Name;
                        // The name gets a suffix only when both full paths match. Example:
                        // existing Folder/Hp and incoming Folder/Hp gives "Hp copy"; an incoming
                        // Other/Hp keeps its name and only gets the new id.
                        if (String.Equals(((IAuraViewModel) existingAura).FullPath, auraProps.FullPath))
                        {
                            newName = AppendCopySuffix(newName);
                        }
                        Log.Debug($"Renaming conflicting node {auraProps.Name} (Id {oldId}) to name {newName} (Id {newId})");
                        auraProps.Id = newId;
                        auraProps.Name = newName;
                        // Trigger, action and core properties of the auras in this batch are
                        // rewritten to the new id. Auras already loaded keep pointing at the old
                        // id.
                        var linkedAuras = auraProperties
                            .SelectMany(x => x.TriggerProperties.Concat(x.OnEnterActionProperties).Concat(x.WhileActiveActionProperties).Concat(x.OnExitActionProperties).Concat(x.CoresProperties))
                            .Select(x => x.Value)
                            .OfType<IHasLinkedAuraIds>()
                            .Where(x => x.LinkedAuraIds.Contains(oldId))
                            .ToArray();
                        foreach (var linkedAura in linkedAuras)
                        {
                            // The set is rebuilt from an array copy and assigned back as a new
                            // immutable set instead of being changed in place.
                            var newList = linkedAura.LinkedAuraIds.ToArray();
                            newList.Replace(oldId, newId);
                            linkedAura.LinkedAuraIds = newList.ToImmutableHashSet();
                        }
                        break;
                    }
                    case ConflictResolution.Skip:
                    case ConflictResolution.SkipAll:
                    {
                        Log.Debug($"Removing current aura from the list, existing: {((IAuraViewModel) existingAura).FullPath}, aura: {auraProps.Name}");
                        // Removing from the list being scanned is fine, because the conflict was
                        // already materialized and the next pass scans again.
                        auraProperties.Remove(auraProps);
                        break;
                    }
                    default:
                        throw new ArgumentOutOfRangeException(nameof(resolution), resolution, "Unknown resolution type");
                }
            }

            return auraProperties;
        }

        private bool CanDuplicateItem(object item)
        {
            return item is AuraViewModel || item is ITreeViewItemViewModel;
        }

        private bool CanUndoCloseTab()
        {
            return !recentlyClosedTabs.IsEmpty;
        }

        private bool CanDeleteItem(object item)
        {
            return item is AuraViewModel || item is ITreeViewItemViewModel;
        }

        private static string AppendCopySuffix(string name)
        {
            return name + " copy";
        }

        /// <summary>
        /// Only the second value of the pair sets the limit; the first is not read here.
        /// </summary>
        private void ApplyConcurrencyLimit((int, int) limits)
        {
            concurrencyLimiter.MaximumCount = limits.Item2;
        }

        private void ReleaseConcurrencySlot()
        {
            concurrencyLimiter.Release();
        }

        /// <summary>
        /// The serialize and deserialize round trip yields copies that keep the source ids, so each
        /// copy collides with its source and is renamed by the RenameAll import below.
        /// </summary>
        private async Task DuplicateItem(object item)
        {
            if (!CanDuplicateItem(item))
            {
                return;
            }

            var auraProperties = auraPropertiesStore.Deserialize(auraPropertiesStore.Serialize(item));
            if (item is EyeAuraTreeViewItemViewModel || item is AuraViewModel)
            {
                Log.Debug($"Duplicating aura {item}");
            }
            else if (item is EyeDirectoryTreeViewItemViewModel directory)
            {
                var aurasCount = directory.FindChildrenOfType<EyeAuraTreeViewItemViewModel>().Count();
                Log.Debug($"Duplicating folder {directory.Path}, auras count: {aurasCount}");
                // Smaller folders are duplicated without a prompt.
                if (aurasCount > MaximumSafeMassOperationsCount)
                {
                    Log.Debug("Folder contains too many auras, asking for confirmation");
                    var confirmed = await dialogService.ShowConfirmation(
                        "Duplicate folder",
                        "Folder " + directory.Path + " contains " + "aura".ToQuantity(aurasCount, ShowQuantityAs.Numeric) + ", duplicate it?");
                    if (!confirmed)
                    {
                        Log.Debug("Folder duplication has been cancelled");
                        return;
                    }
                    Log.Debug("Folder duplication has been confirmed");
                }

                var folderPath = directory.Path;
                // Copies under the folder are moved into the new directory, so their full paths
                // differ from the sources and RenameAll changes only their ids, not their names.
                var newDirectory = auraTreeController.CreateDirectory(AppendCopySuffix(folderPath));
                foreach (var properties in auraProperties)
                {
                    if (properties.Path != null && properties.Path.StartsWith(folderPath))
                    {
                        // Rebases by prefix. Example: folder A/B and aura path A/B/C become
                        // newDirectory.Path followed by /C.
                        properties.Path = newDirectory.Path + properties.Path.Substring(folderPath.Length);
                    }
                }
            }

            // RenameAll never opens the conflict dialog, and the ids are fresh afterwards, so the
            // non-silent add that follows passes the id checks.
            var importedAuras = await ImportAuras(auraProperties, ConflictResolution.RenameAll);
            var auras = AddAuras(false, importedAuras);
            // Selection is changed only if at least one aura was added; an empty folder adds none.
            if (auras.Any())
            {
                auraTreeController.SelectedValue = auras.First();
            }
        }

        /// <summary>
        /// The timer logs each step and is disposed on every exit path, including the early
        /// returns.
        /// </summary>
        private async Task DeleteItem(object item)
        {
            using var timer = new BenchmarkTimer($"Deleting {item}", null);
            if (!CanDeleteItem(item))
            {
                return;
            }

            if (item is AuraViewModel aura)
            {
                RemoveAura(aura);
                timer.Step($"Removed aura {aura}");
            }
            else if (item is EyeAuraTreeViewItemViewModel auraItem)
            {
                RemoveAura(auraItem.Value);
                timer.Step($"Removed tree item {auraItem}");
            }
            else if (item is EyeDirectoryTreeViewItemViewModel directory)
            {
                var auras = directory.FindChildrenOfType<EyeAuraTreeViewItemViewModel>().Select(x => x.Value).ToArray();
                timer.Step($"Found {auras.Length} auras in folder");
                // An empty folder is detached by clearing its parent, with no confirmation.
                if (!auras.Any())
                {
                    directory.Parent = null;
                    return;
                }

                // A folder that contains auras is deleted only after confirmation, whatever the
                // count.
                var confirmed = await dialogService.ShowConfirmation(
                    "Delete folder",
                    "Folder " + directory.Path + " contains " + "aura".ToQuantity(auras.Length, ShowQuantityAs.Numeric) + ", delete it with all its contents?");
                if (!confirmed)
                {
                    return;
                }

                foreach (var nestedAura in auras)
                {
                    RemoveAura(nestedAura);
                    timer.Step($"Removed aura {nestedAura}");
                }
                directory.Parent = null;
                timer.Step($"Removed folder {directory}");
            }
            else
            {
                // CanDeleteItem accepts any ITreeViewItemViewModel, so tree items that are neither
                // auras nor folders reach this throw.
                throw new ArgumentOutOfRangeException($"Unsupported item type: {item}");
            }
        }

        private sealed partial class ConcurrencyLimiter : DisposableReactiveObject
        {
            /// <summary>
            /// Starts at zero with no practical cap, so waiters block until someone releases slots.
            /// </summary>
            private readonly SemaphoreSlim semaphore;
            private int maximumCount;
            private int releasedCount;
            /// <summary>
            /// Cancelled on dispose; every wait links to it, so disposal ends waits that are still
            /// pending.
            /// </summary>
            private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

            public ConcurrencyLimiter()
            {
                semaphore = new SemaphoreSlim(0, int.MaxValue);
                // The background release loop is added to Anchors, so it is tied to the limiter's
                // lifetime.
                Task.Run(RunReleaseLoop).AddTo(Anchors);
                // On dispose, cancels every pending wait on the semaphore so waiters stop
                // blocking.
                Disposable.Create(NotifyWaiters).AddTo(Anchors);
            }

            /// <summary>
            /// Number of slots free right now, not the configured maximum.
            /// </summary>
            public int CurrentCount => semaphore.CurrentCount;

            /// <summary>
            /// Setting this raises a change notification only when the value actually changes.
            /// </summary>
            public int MaximumCount
            {
                get => maximumCount;
                set => RaiseAndSetIfChanged(ref maximumCount, value);
            }

            public int Release()
            {
                return semaphore.Release();
            }

            /// <summary>
            /// Returns the count before the release; SemaphoreSlim throws SemaphoreFullException if
            /// this would pass int.MaxValue.
            /// </summary>
            public int ReleaseCount(int count)
            {
                return semaphore.Release(count);
            }

            public void Wait()
            {
                semaphore.Wait(cancellationTokenSource.Token);
            }

            public void WaitWithToken(CancellationToken cancellationToken)
            {
                // The linked source cancels when either the caller's token or the disposal token
                // fires, and is disposed as soon as the wait returns or throws.
                using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cancellationTokenSource.Token);
                semaphore.Wait(linkedSource.Token);
            }

            private void NotifyWaiters()
            {
                // Cancelling throws OperationCanceledException in every thread blocked on the
                // semaphore; the pulse then wakes any monitor waiters on the semaphore object.
                cancellationTokenSource.Cancel();
                lock (semaphore)
                {
                    Monitor.PulseAll(semaphore);
                }
            }
        }
    }
}
