/*
 * Keeps the loaded auras in a DynamicData cache keyed by id. It creates auras from property
 * objects, resolves id clashes on import, and duplicates or closes single tabs or whole tree
 * directories. Incoming properties go through PrepareAuras first, which fills missing ids and then
 * settles clashes with the cache by skipping, replacing, or renaming and relinking. They then go
 * to CreateAuras, which rejects any id that still clashes or is invalid and adds the built view
 * models to the cache. A nested semaphore wrapper limits how many loads run at the same time.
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

namespace LorraLia.UI.Core.Services
{
    internal sealed partial class AuraTabsService : CloseableReactiveObject, IAuraTabsHost, ISharedContext, IPauseController
    {
        private static readonly IFluentLog Log = typeof(AuraTabsService).PrepareLogger();

        /// <summary>
        /// Directory duplication asks for confirmation when a directory holds more aura items than
        /// this.
        /// </summary>
        private static readonly int MaxDirectoryItemsToProcess;

        private static readonly int ClosedTabsCapacity;

        /// <summary>
        /// Buttons for the conflict dialog. The value of the chosen button is cast straight to a
        /// ConflictResolution, so each button must carry one of the values that the conflict loop
        /// handles.
        /// </summary>
        private static readonly MessageBoxElement[] MessageBoxButtons;

        /// <summary>
        /// Properties of closed tabs. Undo-close is enabled only while this buffer holds at least
        /// one entry.
        /// </summary>
        private readonly CircularBuffer<OverlayAuraProperties> closedTabs;

        private readonly IUiSharedResourceLatch pauseController;
        private readonly AuraTreeView auraTree;
        private readonly IMessageBoxService messageBoxService;
        private readonly MainWindowState mainWindowState;
        private readonly IUniqueIdGenerator idGenerator;
        private readonly IFactory<OverlayAuraViewModel, OverlayAuraProperties> auraFactory;
        /// <summary>
        /// Source of truth for the loaded tabs. It is keyed by aura Id, so AddOrUpdate with an Id
        /// already present replaces that entry instead of adding a second one.
        /// </summary>
        private readonly SourceCache<AuraViewModel, string> sourceTabListById = new SourceCache<AuraViewModel, string>(x => x.Id);
        private readonly ConcurrencyLimiter loadLimiter;
        private readonly CommandWrapper undoCloseTabCommand;
        private readonly CommandWrapper closeTabCommand;
        private readonly CommandWrapper duplicateTabCommand;

        public CommandWrapper UndoCloseTabCommand => undoCloseTabCommand;

        public CommandWrapper CloseTabCommand => closeTabCommand;

        public CommandWrapper DuplicateTabCommand => duplicateTabCommand;

        /// <summary>
        /// Blocks the calling thread until a load slot is free. The caller must dispose the
        /// returned object to give the slot back. If the token is cancelled while waiting, the wait
        /// throws and no slot is taken, so nothing needs releasing.
        /// </summary>
        public IDisposable WaitForLoadSlot(CancellationToken cancellationToken)
        {
            loadLimiter.WaitForSlot(cancellationToken);
            return Disposable.Create(() => loadLimiter.ReleaseSlot());
        }

        public IDisposable Pause()
        {
            return pauseController.Pause();
        }

        public IComplexAuraTrigger SystemTrigger { get; }

        public IObservableCache<AuraViewModel, string> TabListById { get; }

        public IObservableCache<IAuraViewModel, string> AurasById { get; }

        public ReadOnlyObservableCollection<IAuraViewModel> AuraList { get; }
        
        /// <summary>
        /// Copies the params array into a new list, so the caller's array is never changed. The
        /// property objects themselves are shared, though, so ids filled in by FillNewAuraIds are
        /// written onto the caller's instances.
        /// </summary>
        public AuraViewModel[] CreateAuras(bool generateNewId, params OverlayAuraProperties[] auraProperties)
        {
            return CreateAuras(generateNewId, new List<OverlayAuraProperties>(auraProperties));
        }

        public bool IsPaused => pauseController.IsPaused;

        /// <summary>
        /// For each aura, gathers every linked aura id from its trigger list, its three action
        /// lists and its cores. Only values that implement IHasLinkedAuraIds count. Each aura must
        /// be an IAuraModel&lt;OverlayAuraProperties&gt;, or the cast throws.
        /// </summary>
        public AuraViewModel[] GetLinkedTabs(params AuraViewModel[] auras)
        {
            return CollectLinkedTabs(x =>
            {
                var properties = ((IAuraModel<OverlayAuraProperties>) x).Properties;
                return new IList<PoeConfigMetadata<IAuraProperties>>[]
                    {
                        properties.TriggerProperties,
                        properties.OnEnterActionProperties,
                        properties.WhileActiveActionProperties,
                        properties.OnExitActionProperties,
                        properties.CoresProperties,
                    }
                    .SelectMany(y => y)
                    .Select(y => y.Value)
                    .OfType<IHasLinkedAuraIds>()
                    .SelectMany(y => y.LinkedAuraIds)
                    .ToArray();
            }, auras);
        }

        /// <summary>
        /// Holds a pause and a rented latch for the whole batch. All auras are built before any is
        /// added to the cache, so if one CreateAura throws, none of this batch's AddOrUpdate calls
        /// have run yet.
        /// </summary>
        private AuraViewModel[] CreateAuras(bool generateNewId, List<OverlayAuraProperties> auraProperties)
        {
            using var guard = Pause();
            using var exitLock = pauseController.Rent();

            if (generateNewId)
            {
                // When generateNewId is false, properties without a valid id are not fixed here
                // and fail the check below.
                auraProperties = FillNewAuraIds(auraProperties);
            }

            // A batch whose ids clash with an aura already in the cache is rejected whole, before
            // anything is created. Callers that want clashes settled must run PrepareAuras first.
            var existingAuraList = MergeWithExisting(sourceTabListById.Items, auraProperties).ToArray();

            if (existingAuraList.Any())
            {
                throw new ArgumentException("This aura is already loaded" + existingAuraList.Select(x => new { x.auraProperties.Id, x.auraProperties.Name, x.existingAura.FullPath }).DumpToString());
            }

            var invalidAuraProperties = auraProperties.Where(HasInvalidId).ToArray();
            if (invalidAuraProperties.Any())
            {
                throw new ArgumentException("Invalid aura properties" + invalidAuraProperties.Select(x => new { x.Id, x.Name, x.Path }).DumpToString());
            }

            var result = new List<AuraViewModel>();
            foreach (var auraProps in auraProperties)
            {
                try
                {
                    var aura = CreateAura(auraProps);
                    result.Add(aura);
                }
                catch (Exception e)
                {
                    Log.Warn("Failed to create aura" + auraProps.Name + ". Props: " + auraProps.DumpToTextRaw());
                    throw new ApplicationException("Failed to create aura" + auraProps.Name, e);
                }
            }
            foreach (var aura in result)
            {
                Log.Debug($"Adding aura to cache: {aura}, total item count {sourceTabListById.Count}");
                sourceTabListById.AddOrUpdate(aura);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Changes the list's items in place and returns the same list instance. Only items whose
        /// id is invalid get a fresh id from the generator; valid ids are kept.
        /// </summary>
        private List<OverlayAuraProperties> FillNewAuraIds(List<OverlayAuraProperties> auraProperties)
        {
            var newProperties = auraProperties.Where(HasInvalidId);
            foreach (var newProperty in newProperties)
            {
                newProperty.Id = idGenerator.Next();
            }

            return auraProperties;
        }

        /// <summary>
        /// Passing the shared OverlayAuraProperties.Default instance is treated as an error instead
        /// of as an invalid id, so that the shared default never gets an id assigned to it.
        /// </summary>
        private static bool HasInvalidId(AuraModelProperties auraProperties)
        {
            if (ReferenceEquals(auraProperties, OverlayAuraProperties.Default))
            {
                throw new ApplicationException(StringDecoder.csertptvge(20765));
            }

            return auraProperties.IsValidId == false;
        }

        /// <summary>
        /// Pairs each incoming config with the first cached aura that has the same Id and drops
        /// configs with no match. It is a lazy nested scan, so its cost grows with incoming count
        /// times cache size each time it is enumerated.
        /// </summary>
        private static IEnumerable<(OverlayAuraProperties auraProperties, AuraViewModel existingAura)> MergeWithExisting(
            IEnumerable<AuraViewModel> currentAuras,
            IEnumerable<OverlayAuraProperties> auraConfigs)
        {
            return from auraProperties in auraConfigs
                let existingAura = currentAuras.FirstOrDefault(x => x.Id == auraProperties.Id)
                where existingAura != null
                select (auraProperties, existingAura);
        }

        private bool CanDuplicateTab(object item)
        {
            return item is AuraViewModel || item is ITreeViewItemViewModel;
        }

        private bool CanUndoCloseTab()
        {
            return !closedTabs.IsEmpty;
        }

        private bool CanCloseTab(object item)
        {
            return item is AuraViewModel || item is ITreeViewItemViewModel;
        }

        private static string AppendCopySuffix(string name)
        {
            return name + " (copy)";
        }

        /// <summary>
        /// Import pipeline: fill in missing ids, then settle clashes with the loaded auras using
        /// the given resolution. With Default, the user is asked about each clash. The result is
        /// ready for CreateAuras(false, ...).
        /// </summary>
        public async Task<OverlayAuraProperties[]> PrepareAuras(IEnumerable<OverlayAuraProperties> sourceProperties, ConflictResolution resolution)
        {
            var auraList = new List<OverlayAuraProperties>(sourceProperties);
            auraList = FillNewAuraIds(auraList);
            auraList = await ResolveConflicts(auraList, resolution);
            return auraList.ToArray();
        }

        private async Task<List<OverlayAuraProperties>> ResolveConflicts(List<OverlayAuraProperties> auraList, ConflictResolution conflictResolution)
        {
            // Only Default and the three batch-wide choices are accepted from callers. The "One"
            // variants can only come back from the dialog.
            if (conflictResolution != ConflictResolution.Default &&
                conflictResolution is not (ConflictResolution.Skip or ConflictResolution.Replace or ConflictResolution.Rename))
            {
                throw new ArgumentOutOfRangeException(StringDecoder.csertptvge(12013), conflictResolution, StringDecoder.csertptvge(12029));
            }

            return await ResolveConflicts(
                auraList,
                async (loadedAura, existingAura) =>
                {
                    // A fixed resolution skips the dialog completely. The dialog is shown only in
                    // Default mode.
                    if (conflictResolution != ConflictResolution.Default)
                    {
                        return conflictResolution;
                    }

                    var (choice, _) = await messageBoxService.ShowMessageBox(
                        "Aura Conflict",
                        "Aura with exactly the same identifier is already loaded:" +
                        Environment.NewLine + " - Current: " + loadedAura.FullPath +
                        Environment.NewLine + " - Conflicting: " + existingAura.FullPath + Environment.NewLine,
                        @"",
                        true,
                        MessageBoxButtons);
                    return (ConflictResolution) choice.Value;
                },
                conflictResolution);
        }

        /// <summary>
        /// Handles one clash per pass until MergeWithExisting finds none. Each branch removes the
        /// clash it handles: Replace takes the cached aura out, Rename gives the incoming item a
        /// fresh id, and Skip drops the incoming item from the list. A batch choice (Rename,
        /// Replace, Skip) chosen in the dialog becomes the resolution for every later clash, so the
        /// user is not asked again. A "One" choice applies only to this clash, and the next clash
        /// prompts again.
        /// </summary>
        private async Task<List<OverlayAuraProperties>> ResolveConflicts(
            List<OverlayAuraProperties> auraList,
            Func<OverlayAuraProperties, AuraViewModel, Task<ConflictResolution>> conflictResolver,
            ConflictResolution conflictResolution)
        {
            while (true)
            {
                var (loadedAura, existingAura) = MergeWithExisting(sourceTabListById.Items, auraList).FirstOrDefault();
                // With no clash left, FirstOrDefault on the tuple sequence gives the default
                // tuple, so both parts are null.
                if (loadedAura == null && existingAura == null)
                {
                    return auraList;
                }

                var userChoice = conflictResolution == ConflictResolution.Default
                    ? await conflictResolver(loadedAura, existingAura)
                    : conflictResolution;
                if (userChoice is ConflictResolution.Rename or ConflictResolution.Replace or ConflictResolution.Skip)
                {
                    Log.Debug(string.Format(StringDecoder.csertptvge(11934), userChoice));
                    conflictResolution = userChoice;
                }

                switch (userChoice)
                {
                    case ConflictResolution.ReplaceOne:
                    case ConflictResolution.Replace:
                        Log.Debug($"Closing existing aura {existingAura}");
                        // The existing aura leaves the cache here, before the incoming batch is
                        // created.
                        sourceTabListById.Remove(existingAura);
                        break;
                    case ConflictResolution.RenameOne:
                    case ConflictResolution.Rename:
                        var renameCache = new
                        {
                            OldId = loadedAura.Id,
                            OldName = loadedAura.Name,
                            NewId = idGenerator.Next(),
                        };

                        // The " (copy)" suffix is added only when both auras sit at the same full
                        // path. For example, two "Folder/Timer" items give the incoming one the
                        // name "Timer (copy)". An incoming aura at a different path keeps its name
                        // and gets only the new id.
                        var replacedAuraName = string.Equals(existingAura.FullPath, loadedAura.FullPath) ? AppendCopySuffix(renameCache.OldName) : renameCache.OldName;
                        Log.Debug(StringDecoder.csertptvge(11861) + loadedAura.Name + StringDecoder.csertptvge(11879) + renameCache.OldId + StringDecoder.csertptvge(11873) + replacedAuraName + StringDecoder.csertptvge(11879) + renameCache.NewId + StringDecoder.csertptvge(11883));
                        loadedAura.Id = renameCache.NewId;
                        loadedAura.Name = replacedAuraName;

                        // Links are updated across the whole incoming batch, so that sibling items
                        // pointing at the renamed item follow it to its new id, in triggers, the
                        // three action lists and cores.
                        var allChildProperties = auraList.SelectMany(x => x.TriggerProperties.Concat(x.OnEnterActionProperties).Concat(x.WhileActiveActionProperties).Concat(x.OnExitActionProperties).Concat(x.CoresProperties))
                            .Select(x => x.Value)
                            .OfType<IHasLinkedAuraIds>()
                            .Where(x => x.LinkedAuraIds.Contains(renameCache.OldId))
                            .ToArray();

                        foreach (var child in allChildProperties)
                        {
                            // LinkedAuraIds is read into an array and assigned back as a new
                            // immutable set instead of being changed in place.
                            var linkedAuras = child.LinkedAuraIds.ToArray();
                            linkedAuras.Replace(renameCache.OldId, renameCache.NewId);
                            child.LinkedAuraIds = linkedAuras.ToImmutableHashSet();
                        }

                        break;
                    case ConflictResolution.SkipOne:
                    case ConflictResolution.Skip:
                        Log.Debug($"Aura {existingAura.FullPath} already exists, removing insert aura {loadedAura.Name}");
                        // Only the incoming item is dropped; the aura already loaded stays as it
                        // is.
                        auraList.Remove(loadedAura);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(StringDecoder.csertptvge(11784), userChoice, StringDecoder.csertptvge(11802));
                }
            }
        }

        private async Task DuplicateTabCommandExecuted(object item)
        {
            if (!CanDuplicateTab(item))
            {
                return;
            }

            // Properties are gathered from the selected item: one aura, or everything under a
            // directory.
            var auraProperties = mainWindowState.ToAuraProperties(mainWindowState.CollectAuras(item));

            if (item is EyeAuraTreeViewItemViewModel || item is AuraViewModel)
            {
                Log.Debug(string.Format(StringDecoder.csertptvge(11831), item));
            }
            else if (item is EyeDirectoryTreeViewItemViewModel dstDirectory)
            {
                // Only aura tree items are counted, so subdirectories themselves do not add to the
                // total.
                var childrenCount = dstDirectory.FindChildrenOfType<EyeAuraTreeViewItemViewModel>().Count();
                Log.Debug(StringDecoder.csertptvge(11753));

                if (childrenCount > MaxDirectoryItemsToProcess)
                {
                    Log.Debug($"Aura hierarchy sizes: '{dstDirectory.Path}': {childrenCount}");
                    if (!await messageBoxService.ShowConfirmation(
                            @"Trying to add too many items",
                            @"Are you sure you want to add " + dstDirectory.Path + @"? There are " + @"auras".ToQuantity(childrenCount, ShowQuantityAs.Numeric) + @" inside, which might be too many."))
                    {
                        Log.Debug(StringDecoder.csertptvge(11626));
                        return;
                    }

                    Log.Debug(StringDecoder.csertptvge(11521));
                }

                var directoryPath = dstDirectory.Path;
                // The copy directory is the original path plus " (copy)". Each aura under the
                // original is moved by swapping the prefix. For example, with directory "A/B" and
                // copy path "A/B (copy)", an aura at "A/B/C" moves to "A/B (copy)/C".
                var copyDirectory = auraTree.GetOrCreateDirectory(AppendCopySuffix(directoryPath));
                foreach (var properties in auraProperties)
                {
                    if (properties.Path != null && properties.Path.StartsWith(directoryPath))
                    {
                        properties.Path = copyDirectory.Path + properties.Path.Substring(directoryPath.Length);
                    }
                }
            }

            // The copies still carry the ids of the originals, so every one of them clashes.
            // Rename gives each a new id, and the relinking keeps links between copies inside the
            // duplicated set. Copies that moved to the new directory keep their names, because
            // their full path now differs.
            var loadedProperties = await PrepareAuras(auraProperties, ConflictResolution.Rename);
            // Ids are already valid after PrepareAuras, so no new ids are generated here.
            var targetAuras = CreateAuras(false, loadedProperties);
            // The selection stays as it was when every item was dropped or the folder was empty.
            if (targetAuras.Length > 0)
            {
                auraTree.SelectedValue = targetAuras.First();
            }
        }

        /// <summary>
        /// The timer lives until the method ends, so the confirmation dialog's wait counts toward
        /// the measured time.
        /// </summary>
        private async Task CloseTabCommandExecuted(object item)
        {
            using var timer = new BenchmarkTimer(string.Format(StringDecoder.csertptvge(11556), item), null, StringDecoder.csertptvge(11459));
            if (!CanCloseTab(item))
            {
                return;
            }

            if (item is AuraViewModel aura)
            {
                CloseAura(aura);
                timer.Step(string.Format(StringDecoder.csertptvge(11483), aura));
            }
            else if (item is EyeAuraTreeViewItemViewModel treeItem)
            {
                CloseAura(treeItem.Value);
                timer.Step(string.Format(StringDecoder.csertptvge(11498), treeItem));
            }
            else if (item is EyeDirectoryTreeViewItemViewModel directory)
            {
                var auras = directory.FindChildrenOfType<EyeAuraTreeViewItemViewModel>().Select(x => x.Value).ToArray();
                timer.Step(string.Format(StringDecoder.csertptvge(11396), auras.Length));
                // An empty directory is detached at once, without asking the user.
                if (!auras.Any())
                {
                    directory.Parent = null;
                    return;
                }

                var confirmed = await messageBoxService.ShowConfirmation(
                    StringDecoder.csertptvge(11445),
                    StringDecoder.csertptvge(11334) + directory.Path + StringDecoder.csertptvge(11374) + StringDecoder.csertptvge(11368).ToQuantity(auras.Length, ShowQuantityAs.Numeric) + StringDecoder.csertptvge(11381));
                if (!confirmed)
                {
                    return;
                }

                foreach (var childAura in auras)
                {
                    CloseAura(childAura);
                    timer.Step(string.Format(StringDecoder.csertptvge(11483), childAura));
                }

                // The directory is detached only after all of its auras are closed. If the user
                // cancels the dialog, both the directory and its auras stay.
                directory.Parent = null;
                timer.Step(string.Format(StringDecoder.csertptvge(11376), directory));
            }
            else
            {
                // CanCloseTab has already rejected other types, so only an ITreeViewItemViewModel
                // that is neither an aura item nor a directory item gets here.
                throw new ArgumentOutOfRangeException($"Unexpected type of sender - {item}");
            }
        }

        /// <summary>
        /// Thin wrapper around a SemaphoreSlim. Each WaitForSlot must be matched by exactly one
        /// release.
        /// </summary>
        private sealed class ConcurrencyLimiter : DisposableReactiveObject
        {
            private readonly SemaphoreSlim semaphore;
            private readonly CancellationTokenSource cancellationTokenSource;
            private int maximumCount;
            private int targetCount;

            public int CurrentCount => semaphore.CurrentCount;

            public int MaximumCount => maximumCount;

            public int ReleaseSlot()
            {
                // Returns the semaphore's count from before the release.
                return semaphore.Release();
            }

            public int ReleaseSlots(int releaseCount)
            {
                return semaphore.Release(releaseCount);
            }

            public void WaitForSlot()
            {
                semaphore.Wait();
            }

            public void WaitForSlot(CancellationToken cancellationToken)
            {
                semaphore.Wait(cancellationToken);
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
}
