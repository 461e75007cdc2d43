/*
 * Holds the aura workspace state in one service: read-only DynamicData caches and lists keyed by
 * id or path (tabs, aura view models, models, folders and the aura tree), each exposed through a
 * getter that returns the stored field. Path queries such as GetTreeItems, GetDirectories and
 * GetAuras filter those caches and copy the matches into arrays or lists. Pause and busy state is
 * handed on to a shared UI latch. A nested ConcurrencyLimiter gates work through a semaphore whose
 * capacity can grow or shrink at run time. DelegateCache holds small adapter methods over tabs,
 * folders and models, next to static delegate slots with matching signatures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Kernel;
using LorraLia.Loader.Shared.Scaffolding;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Models;
using LorraLia.UI.ImportExport;
using PoeShared.Dialogs.Services;
using PoeShared.Logging;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.Services;
using Standard.Licensing;
namespace LorraLia.UI.Core.Services
{
	internal sealed partial class AuraSyncService : CloseableReactiveObject, IEyeAuraWorkspace, ISharedContext, IPauseController, System.ComponentModel.INotifyPropertyChanged, IBusyController
    {
        private static readonly IFluentLog log;
        private static readonly int retryLimit;
        private static readonly int batchSize;
        /// <summary>
        /// Gates concurrent work through its semaphore; ReleaseLatch hands one slot back to it.
        /// </summary>
        private readonly ConcurrencyLimiter concurrencyLimiter;
        private readonly IAuraImportExporter importExporter;
        private readonly LorraLia.UI.Sync.IAuraSyncService syncService;
        private readonly IAuraTreeConfigSerializer treeBuilder;
        private readonly IFactory<IOverlayAuraTabViewModel, OverlayAuraProperties> overlayTabFactory;
        private readonly IAuraCatalog tabSelectionTracker;
        private readonly IUniqueIdGenerator idGenerator;
        private readonly IMessageBoxService messageBox;
        /// <summary>
        /// Buffer of properties for closed tabs; CanUndoCloseTab reports true only while it holds
        /// at least one entry.
        /// </summary>
        private readonly CircularBuffer<OverlayAuraProperties> closedTabs;
        private readonly IUiSharedResourceLatch uiLatch;
        /// <summary>
        /// The only editable source cache among these fields; the other caches and lists are typed
        /// as read-only observable views.
        /// </summary>
        private readonly ISourceCache<IAuraTreeAura, string> tabsByPathSource;
        private readonly IObservableCache<IAuraTreeAura, string> tabListByPathCache;
        private readonly CommandWrapper undoCloseTabCommand;
        private readonly IObservableCache<Node<IAuraItemModel, string>, string> auraTreeCache;
        private readonly IComplexAuraTrigger systemTrigger;
        private readonly IObservableCache<IAuraTreeAura, string> tabListByIdCache;
        private readonly IObservableCache<IAuraViewModel, string> aurasByPathCache;
        private readonly IObservableCache<IAuraModel, string> modelsByIdCache;
        private readonly IObservableCache<IAuraViewModel, string> aurasByIdCache;
        private readonly IObservableCache<IAuraFolderModel, string> foldersByIdCache;
        private readonly IObservableCache<IAuraFolderModel, string> foldersByPathCache;
        private readonly IObservableList<IAuraViewModel> auraList;
        private readonly IObservableList<IAuraModel> auraModelList;
        private readonly IObservableList<IAuraFolderModel> folderList;
        private readonly IAuraRepository auraRepository;
        public IObservableCache<IAuraTreeAura, string> TabListByPath
        {
            get
            {
                return tabListByPathCache;
            }
        }

        public CommandWrapper UndoCloseTabCommand
        {
            get
            {
                return undoCloseTabCommand;
            }
        }

        public IObservableCache<Node<IAuraItemModel, string>, string> AuraTree
        {
            get
            {
                return auraTreeCache;
            }
        }

        public IComplexAuraTrigger SystemTrigger
        {
            get
            {
                return systemTrigger;
            }
        }

        public IObservableCache<IAuraTreeAura, string> TabListById
        {
            get
            {
                return tabListByIdCache;
            }
        }

        public IObservableCache<IAuraViewModel, string> AurasByPath
        {
            get
            {
                return aurasByPathCache;
            }
        }

        public IObservableCache<IAuraModel, string> ModelsById
        {
            get
            {
                return modelsByIdCache;
            }
        }

        public IObservableCache<IAuraViewModel, string> AurasById
        {
            get
            {
                return aurasByIdCache;
            }
        }

        public IObservableCache<IAuraFolderModel, string> FoldersById
        {
            get
            {
                return foldersByIdCache;
            }
        }

        public IObservableCache<IAuraFolderModel, string> FoldersByPath
        {
            get
            {
                return foldersByPathCache;
            }
        }

        public IObservableList<IAuraViewModel> AuraList
        {
            get
            {
                return auraList;
            }
        }

        public IObservableList<IAuraModel> AuraModelList
        {
            get
            {
                return auraModelList;
            }
        }

        public IObservableList<IAuraFolderModel> FolderList
        {
            get
            {
                return folderList;
            }
        }

        public IAuraRepository AuraRepository
        {
            get
            {
                return auraRepository;
            }
        }

        /// <summary>
        /// Reads the pause flag straight from the shared UI latch, so every holder of the same
        /// latch sees the same value.
        /// </summary>
        public bool IsPaused
        {
            get
            {
                return ((IPauseController)uiLatch).IsPaused;
            }
        }

        public bool IsBusy
        {
            get
            {
                return ((IBusyController)uiLatch).IsBusy;
            }
        }

        /// <summary>
        /// Returns the latch's own busy handle unchanged; the caller owns the returned IDisposable.
        /// </summary>
        public IDisposable Busy()
        {
            return ((IBusyController)uiLatch).Busy();
        }

        public IDisposable Pause()
        {
            return ((IPauseController)uiLatch).Pause();
        }

        /// <summary>
        /// Expands the relative path against the base before the lookup; a path with no matching
        /// aura yields null rather than an exception.
        /// </summary>
        public IAuraViewModel FindAuraByPath(string basePath, string relativePath)
        {
            string text = PathUtils.ExpandPath(basePath, relativePath);
            return AurasByPath.Lookup(text).ValueOrDefault();
        }

        /// <summary>
        /// Gives a fresh id from idGenerator to every item that fails the HasNoValidId check; items
        /// that already have a valid id keep it.
        /// </summary>
        private void AssignNewIds(IEnumerable<OverlayAuraProperties> auras)
        {
            using IEnumerator<OverlayAuraProperties> enumerator = (from item in auras
                where AuraSyncService.HasNoValidId(item)
                select item).GetEnumerator();
            // The filter runs lazily as the loop advances, so if the shared Default instance
            // appears third in the list, the first two matching items have already received new
            // ids when HasNoValidId throws.
            while (enumerator.MoveNext())
            {
                OverlayAuraProperties current = enumerator.Current;
                string value = idGenerator.Next();
                current.Id = value;
            }
        }

        /// <summary>
        /// Throws if handed the shared OverlayAuraProperties.Default instance, so the single
        /// default object is never given an id and mutated; otherwise it returns the negation of
        /// HasValidId.
        /// </summary>
        private static bool HasNoValidId(AuraModelProperties properties)
        {
            if (ReferenceEquals(properties, OverlayAuraProperties.Default))
            {
                throw new ApplicationException(LocalizedStrings.hufltysusq(22240));
            }
            return !properties.HasValidId;
        }

        /// <summary>
        /// Enables undoing a tab close only while closedTabs is non-empty.
        /// </summary>
        private bool CanUndoCloseTab()
        {
            return !closedTabs.IsEmpty;
        }

        /// <summary>
        /// Filters FoldersByPath with the closure's IsInParentFolder predicate, bound to
        /// folderPath.
        /// </summary>
        public IReadOnlyList<IAuraFolderModel> GetDirectories(string folderPath)
        {
            GetDirectoriesClosure closure = new GetDirectoriesClosure();
            closure.ParentPath = folderPath;
            // ToArray takes a snapshot, so later cache changes do not alter the list already
            // returned.
            return FoldersByPath.Items.Where(closure.IsInParentFolder).ToArray();
        }

        public IReadOnlyList<IAuraViewModel> GetAuras(string folderPath)
        {
            GetAurasClosure closure = new GetAurasClosure();
            closure.ParentPath = folderPath;
            return AurasByPath.Items.Where(closure.IsInFolder).ToArray();
        }

        /// <summary>
        /// Builds a fresh list from two separate snapshots, one of the folder cache and one of the
        /// aura cache.
        /// </summary>
        public IReadOnlyList<IAuraItemModel> GetTreeItems(string folderPath)
        {
            IReadOnlyList<IAuraFolderModel> directories = GetDirectories(folderPath);
            IReadOnlyList<IAuraViewModel> auras = GetAuras(folderPath);
            // Folders are added before auras, so in the result every folder precedes every aura,
            // each group in its cache's enumeration order.
            List<IAuraItemModel> list = new List<IAuraItemModel>();
            list.AddRange(directories);
            list.AddRange(auras);
            return list;
        }

        /// <summary>
        /// Same pattern as GetDirectories, applied to TabListByPath with the closure's
        /// IsInDirectory predicate.
        /// </summary>
        private IReadOnlyList<IAuraTreeAura> GetTabsByPath(string folderPath)
        {
            GetTabsClosure closure = new GetTabsClosure();
            closure.ParentPath = folderPath;
            return TabListByPath.Items.Where(closure.IsInDirectory).ToArray();
        }

        /// <summary>
        /// Adds one slot back to the limiter. If a shrink is still pending, the worker thread may
        /// absorb that slot on its next pass, which comes within its 100 ms wait because Release
        /// itself does not pulse the worker.
        /// </summary>
        private void ReleaseLatch()
        {
            concurrencyLimiter.Release();
        }

        /// <summary>
        /// Returns an empty Optional when no tab carries the properties' Id.
        /// </summary>
        private Optional<IAuraTreeAura> FindTabById(OverlayAuraProperties properties)
        {
            return TabListById.Lookup(properties.Id);
        }

        private Optional<IAuraFolderModel> FindFolderById(AuraFolderProperties properties)
        {
            return FoldersById.Lookup(properties.Id);
        }

        /// <summary>
        /// Wraps a SemaphoreSlim whose usable capacity follows MaximumCount. Growth releases slots
        /// at once; shrinkage is recorded as a debt that a background thread pays off by taking
        /// free slots as they appear.
        /// </summary>
        private sealed class ConcurrencyLimiter : DisposableReactiveObject
        {
            private readonly CancellationTokenSource cancellationSource;
            private readonly SemaphoreSlim semaphore;
            private readonly Thread workerThread;
            /// <summary>
            /// Number of slots still to be removed after a shrink. It is changed only while the
            /// semaphore's monitor is held.
            /// </summary>
            private int pendingReleases;
            private int maximumCount;

            public ConcurrencyLimiter()
            {
                // Starts with zero slots, so WaitAsync blocks until MaximumCount is first raised
                // above zero.
                semaphore = new SemaphoreSlim(0);
                cancellationSource = new CancellationTokenSource();
                // A background thread, so it does not keep the process alive if the limiter is
                // never disposed.
                workerThread = new Thread(AbsorbPendingReleases) { IsBackground = true, Name = nameof(ConcurrencyLimiter) };
                workerThread.Start();
                // On dispose, cancels the worker loop and wakes it so that it exits without
                // waiting out its timeout.
                System.Reactive.Disposables.Disposable.Create(CancelAndPulse).AddTo(Anchors);
            }

            /// <summary>
            /// Takes back, as they are released, the slots that a shrinking capacity left over,
            /// until the limiter is disposed.
            /// </summary>
            private void AbsorbPendingReleases()
            {
                // The worker holds the semaphore's monitor for its whole life and gives it up only
                // inside Monitor.Wait, so the MaximumCount setter can run only while the worker is
                // waiting.
                lock (semaphore)
                {
                    while (!cancellationSource.IsCancellationRequested)
                    {
                        // Wait(0) never blocks: it takes a slot only if one is free. Slots still
                        // held by callers stay counted in pendingReleases until they are released.
                        while (pendingReleases > 0 && semaphore.Wait(0))
                        {
                            pendingReleases--;
                        }

                        // Wakes on a pulse from the setter or on dispose, or after 100 ms, so
                        // slots released through Release are absorbed within one poll interval.
                        Monitor.Wait(semaphore, TimeSpan.FromMilliseconds(100));
                    }
                }
            }
            public int CurrentCount
            {
                get
                {
                    return semaphore.CurrentCount;
                }
            }

            public int MaximumCount
            {
                get
                {
                    return maximumCount;
                }
                set
                {
                    // An equal value returns early, with no property-change notification and no
                    // pulse.
                    if (maximumCount == value)
                    {
                        return;
                    }
                    lock (semaphore)
                    {
                        // Example: going from 0 to 3 gives delta 3 and Release(3). Going from 3 to
                        // 1 then gives delta -2, so pendingReleases rises by 2 and the worker
                        // takes up to two free slots.
                        int delta = value - maximumCount;
                        maximumCount = value;
                        RaisePropertyChanged(nameof(MaximumCount));
                        if (delta > 0)
                        {
                            semaphore.Release(delta);
                        }
                        else
                        {
                            // Subtracting a negative delta adds its magnitude to the debt.
                            pendingReleases -= delta;
                        }
                        // Wakes the worker at once so a shrink starts to apply without waiting out
                        // the 100 ms poll; after a grow, the woken worker can also use the new
                        // slots to pay off an earlier debt.
                        Monitor.Pulse(semaphore);
                    }
                }
            }

            /// <summary>
            /// Passes straight through to the semaphore; this call does not check MaximumCount or
            /// pendingReleases.
            /// </summary>
            public int Release()
            {
                return semaphore.Release();
            }

            public int Release(int releaseCount)
            {
                return semaphore.Release(releaseCount);
            }

            /// <summary>
            /// Completes when a slot is free, or faults as cancelled when the token fires first.
            /// </summary>
            public Task WaitAsync(CancellationToken cancellationToken)
            {
                return semaphore.WaitAsync(cancellationToken);
            }

            private void PulseAllWaiters()
            {
                SemaphoreSlim obj = semaphore;
                lock (obj)
                {
                    Monitor.PulseAll(semaphore);
                }
            }

            /// <summary>
            /// Cancels before pulsing so the woken worker sees the request on its next loop check
            /// and leaves.
            /// </summary>
            private void CancelAndPulse()
            {
                cancellationSource.Cancel();
                PulseAllWaiters();
            }
        }

        /// <summary>
        /// A single shared Instance carries the adapter methods below; each static field has a
        /// delegate signature that matches one of those methods.
        /// </summary>
        [Serializable]
        private sealed class DelegateCache
        {
            public static readonly DelegateCache Instance = new DelegateCache();
            public static Action<IAuraTreeAura> TabDisposer;
            public static Func<IAuraTreeAura, IAuraViewModel> TabAsAuraViewModel;
            public static Func<IAuraTreeAura, IAuraViewModel> TabAsViewModelSource;
            public static Func<IAuraModel, string> AuraModelId;
            public static Func<IAuraTreeAura, bool> HasViewModel;
            public static Func<IAuraModel, string> AuraModelKey;
            public static Action<bool> LogStateChangedHandler;
            public static Func<License, int> LicenseLimit;
            public static Func<IAuraTreeAura, string> TabId;
            public static Func<Optional<IAuraTreeAura>, bool> HasTabValue;
            public static Func<Optional<IAuraTreeAura>, IAuraTreeAura> TabValue;
            public static Func<Optional<IAuraFolderModel>, bool> HasFolderValue;
            public static Func<Optional<IAuraFolderModel>, IAuraFolderModel> FolderValue;
            public static Func<IAuraTreeAuraNode, IAuraTreeAura> ChangeTab;
            public static Func<string> RootPath;
            public static Func<string> FallbackName;
            public static Func<OverlayAuraProperties, AuraNameTriple<string, string, string>> OverlayKeyTripleFactory;
            public static Func<AuraFolderProperties, KeyPair<string, string>> FolderKeyPairFactory;
            public static Func<OverlayAuraProperties, KeyPair<string, string>> OverlayKeyPairFactory;
            public static Func<string> EmptyPath;
            public static Func<AuraFolderEntry<string, string, IAuraFolderModel>, bool> FolderHasModel;
            public static Func<AuraFolderEntry<string, string, IAuraFolderModel>, bool> FolderIsLocked;
            public static Func<AuraFolderEntry<string, string, IAuraFolderModel>, int> FolderDepth;
            public static Func<AuraFolderEntry<string, string, IAuraFolderModel>, string> FolderFullPath;
            public static Func<string> DefaultKey;
            public static Func<Optional<IAuraTreeAura>, bool> TabIsPresent;
            public static Func<Optional<IAuraTreeAura>, IAuraTreeAura> TabOptionalValue;
            public static Func<IAuraTreeAura, int, TabIndexPair<IAuraTreeAura, int>> TabWithIndexFactory;
            /// <summary>
            /// Returns the tab itself; the implicit conversion compiles only because IAuraTreeAura
            /// is an IAuraViewModel.
            /// </summary>
            internal IAuraViewModel AsViewModel(IAuraTreeAura tab)
            {
                return tab;
            }

            internal IAuraViewModel AsViewModelCopy(IAuraTreeAura tab)
            {
                return tab;
            }

            /// <summary>
            /// True when the tab's Model is non-null.
            /// </summary>
            internal bool HasModel(IAuraTreeAura tab)
            {
                return tab.Model != null;
            }

            /// <summary>
            /// Type tests run in a fixed order and the first match wins, so a model that implements
            /// several of these interfaces gets the label of the earliest one.
            /// </summary>
            internal string DescribeAuraModel(IAuraModel model)
            {
                if (model is IAuraTrigger)
                {
                    return LocalizedStrings.hufltysusq(22063);
                }
                if (model is IAuraAction)
                {
                    return LocalizedStrings.hufltysusq(22055);
                }
                if (model is IAuraCore)
                {
                    return LocalizedStrings.hufltysusq(22048);
                }
                if (model is IAuraTreeAura)
                {
                    return LocalizedStrings.hufltysusq(22488);
                }
                if (model is IEyeAuraModel)
                {
                    return LocalizedStrings.hufltysusq(22480);
                }
                // Any other model type is described by its full runtime type name, placed between
                // two localized fragments.
                return LocalizedStrings.hufltysusq(22475) + model.GetType().FullName + LocalizedStrings.hufltysusq(22466);
            }

            /// <summary>
            /// Writes one info entry whose suffix depends on the boolean state.
            /// </summary>
            internal void LogStateChanged(bool state)
            {
                AuraSyncService.log.Info(LocalizedStrings.hufltysusq(22464) + (state ? LocalizedStrings.hufltysusq(22509) : LocalizedStrings.hufltysusq(22517)));
            }

            /// <summary>
            /// A null license, or a license whose counter value is zero or below, yields 10; a
            /// positive counter yields 10000.
            /// </summary>
            internal int GetLicenseLimit(License license)
            {
                if (license != null && (int)LicenseCounter.brsilgqnbp(license) > 0)
                {
                    return 10000;
                }
                return 10;
            }

            internal string GetTabId(IAuraTreeAura tab)
            {
                return tab.Id;
            }

            internal bool HasTabValue2(Optional<IAuraTreeAura> tab)
            {
                return tab.HasValue;
            }

            internal IAuraTreeAura GetTabValue(Optional<IAuraTreeAura> tab)
            {
                return tab.Value;
            }

            internal bool HasFolderValue2(Optional<IAuraFolderModel> folder)
            {
                return folder.HasValue;
            }

            internal IAuraFolderModel GetFolderValue(Optional<IAuraFolderModel> folder)
            {
                return folder.Value;
            }

            internal IAuraTreeAura GetChangeTab(IAuraTreeAuraNode node)
            {
                return node.Value;
            }

            internal string GetRootPath()
            {
                return LocalizedStrings.hufltysusq(22502);
            }

            internal string GetFallbackName()
            {
                return LocalizedStrings.hufltysusq(22406);
            }

            /// <summary>
            /// Keys an overlay by Id, Name and Path, whereas the two KeyPair factories below pair
            /// Id with FullPath.
            /// </summary>
            internal AuraNameTriple<string, string, string> CreateOverlayKeyTriple(OverlayAuraProperties properties)
            {
                return new AuraNameTriple<string, string, string>(properties.Id, properties.Name, properties.Path);
            }

            internal KeyPair<string, string> CreateFolderKeyPair(AuraFolderProperties properties)
            {
                return new KeyPair<string, string>(properties.Id, properties.FullPath);
            }

            internal KeyPair<string, string> CreateOverlayKeyPair(OverlayAuraProperties properties)
            {
                return new KeyPair<string, string>(properties.Id, properties.FullPath);
            }

            internal string GetEmptyPath()
            {
                return LocalizedStrings.hufltysusq(22364);
            }

            internal bool FolderHasModel2(AuraFolderEntry<string, string, IAuraFolderModel> entry)
            {
                return entry.Folder != null;
            }

            /// <summary>
            /// Expects a non-null Folder, the condition FolderHasModel2 tests. Returns true when
            /// either the effective or the folder's own edit mode is anything other than Disabled.
            /// </summary>
            internal bool FolderIsLocked2(AuraFolderEntry<string, string, IAuraFolderModel> entry)
            {
                return entry.Folder.EffectiveEditMode != AuraEditMode.Disabled || entry.Folder.EditMode != AuraEditMode.Disabled;
            }

            /// <summary>
            /// Reads Depth from the folder, so the entry's Folder must be non-null here as well.
            /// </summary>
            internal int GetFolderDepth(AuraFolderEntry<string, string, IAuraFolderModel> entry)
            {
                return entry.Folder.Depth;
            }

            internal string GetFolderFullPath(AuraFolderEntry<string, string, IAuraFolderModel> entry)
            {
                return entry.FullPath;
            }

            internal string GetDefaultKey()
            {
                return LocalizedStrings.hufltysusq(22389);
            }

            internal bool TabIsPresent2(Optional<IAuraTreeAura> tab)
            {
                return tab.HasValue;
            }

            internal IAuraTreeAura GetTabOptionalValue(Optional<IAuraTreeAura> tab)
            {
                return tab.Value;
            }

            /// <summary>
            /// Pairs a tab with the index it is given, with no range check on that index.
            /// </summary>
            internal TabIndexPair<IAuraTreeAura, int> CreateTabWithIndex(IAuraTreeAura tab, int index)
            {
                return new TabIndexPair<IAuraTreeAura, int>(tab, index);
            }
        }
    }
}
