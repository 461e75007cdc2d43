/*
 * Exposes aura view models, aura models, folders and open tabs as DynamicData caches and lists
 * keyed by id or by path, and answers path-based queries over them. Tree queries filter the
 * path-keyed caches with PathUtils and copy the matches into arrays, so callers get a snapshot
 * rather than a live view. Pause and busy state come from a shared resource latch rather than from
 * this class. A nested limiter bounds concurrent work: callers wait for a slot, then hand it back
 * through ReleaseSlot.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Kernel;
using LorraLia.Shared;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Models;
using LorraLia.UI.ImportExport;
using LorraLia.UI.Sync;
using PoeShared.Dialogs.Services;
using PoeShared.Logging;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.Services;

namespace LorraLia.UI.Core.Services;

internal sealed class AuraTreeService : CloseableReactiveObject, AuraDependencies, ISharedContext,
    IPauseController, INotifyPropertyChanged, IBusyController
{
    /// <summary>
    /// Wraps a semaphore whose slot count follows MaximumCount; slots are taken with
    /// WaitForSlotAsync and returned with Release or ReleaseCount.
    /// </summary>
    private sealed class ConcurrencyLimiter : DisposableReactiveObject
    {
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        private readonly SemaphoreSlim semaphore;

        private readonly Thread workerThread;

        /// <summary>
        /// Slots still owed after MaximumCount was lowered, because a semaphore's count cannot
        /// simply be decreased.
        /// </summary>
        private int pendingReductions;

        private int maximumCount;

        public int CurrentCount => semaphore.CurrentCount;

        public int MaximumCount
        {
            get
            {
                return maximumCount;
            }
            set
            {
                if (maximumCount != value)
                {
                    lock (semaphore)
                    {
                        // Raising the limit frees the extra slots at once, while lowering it is
                        // only recorded. For example, going from 4 to 2 gives delta -2, so
                        // pendingReductions grows by 2 and no slot is removed here.
                        int delta = value - maximumCount;
                        maximumCount = value;
                        RaisePropertyChanged("MaximumCount");
                        if (delta > 0)
                        {
                            semaphore.Release(delta);
                        }
                        else
                        {
                            pendingReductions -= delta;
                        }

                        // Wakes one thread waiting on the semaphore's monitor so it sees the new
                        // limit; Pulse must be called while the lock is held, which is why it sits
                        // inside the lock block.
                        Monitor.Pulse(semaphore);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the semaphore's count from before the release, so a slot must have been taken
        /// first or the count rises above the limit.
        /// </summary>
        public int Release()
        {
            return semaphore.Release();
        }

        public int ReleaseCount(int count)
        {
            return semaphore.Release(count);
        }

        public Task WaitForSlotAsync(CancellationToken cancellationToken)
        {
            return semaphore.WaitAsync(cancellationToken);
        }

        private void PulseAll()
        {
            lock (semaphore)
            {
                Monitor.PulseAll(semaphore);
            }
        }

        /// <summary>
        /// Cancels the token before pulsing so that a woken waiter finds cancellation already
        /// requested.
        /// </summary>
        private void StopWaiting()
        {
            cancellationTokenSource.Cancel();
            PulseAll();
        }
    }

    private static readonly IFluentLog Log = typeof(AuraTreeService).PeekLog();

    private static readonly int MaxTabsWithoutConfirmation;

    private static readonly int DefaultConcurrency;

    /// <summary>
    /// The initializer runs the MaximumCount setter, so the starting limit goes through the same
    /// release path as later changes.
    /// </summary>
    private readonly ConcurrencyLimiter concurrencyLimiter = new ConcurrencyLimiter
    {
        MaximumCount = DefaultConcurrency
    };

    private readonly AuraImportService importService;

    private readonly IAuraSyncService syncService;

    private readonly AuraExportService exportService;

    private readonly IFactory<IOverlayAuraTabViewModel, OverlayAuraProperties> tabFactory;

    private readonly AuraFolderService folderService;

    private readonly IUniqueIdGenerator idGenerator;

    private readonly IMessageBoxService messageBoxService;

    /// <summary>
    /// Fixed-size history of closed tab properties; the undo-close command can run only while it is
    /// not empty.
    /// </summary>
    private readonly CircularBuffer<OverlayAuraProperties> recentlyClosedTabs;

    private readonly IUiSharedResourceLatch sharedResourceLatch;

    /// <summary>
    /// Mutable source for open tabs keyed by string; the tab caches exposed below are read-only
    /// views.
    /// </summary>
    private readonly ISourceCache<AuraViewModel, string> tabsSource;

    private readonly IObservableCache<AuraViewModel, string> tabListByPath;

    private readonly CommandWrapper undoCloseTabCommand;

    private readonly IObservableCache<Node<IAuraItemModel, string>, string> auraTree;

    private readonly IComplexAuraTrigger systemTrigger;

    private readonly IObservableCache<AuraViewModel, string> tabListById;

    private readonly IObservableCache<IAuraViewModel, string> aurasByPath;

    private readonly IObservableCache<IAuraModel, string> modelsById;

    private readonly IObservableCache<IAuraViewModel, string> aurasById;

    private readonly IObservableCache<IAuraFolderModel, string> foldersById;

    private readonly IObservableCache<IAuraFolderModel, string> foldersByPath;

    private readonly IObservableList<IAuraViewModel> auraList;

    private readonly IObservableList<IAuraModel> auraModelList;

    private readonly IObservableList<IAuraFolderModel> folderList;

    private readonly IAuraRepository auraRepository;

    public IObservableCache<AuraViewModel, string> TabListByPath => tabListByPath;

    public CommandWrapper UndoCloseTabCommand => undoCloseTabCommand;

    public IObservableCache<Node<IAuraItemModel, string>, string> AuraTree => auraTree;

    public IComplexAuraTrigger SystemTrigger => systemTrigger;

    public IObservableCache<AuraViewModel, string> TabListById => tabListById;

    public IObservableCache<IAuraViewModel, string> AurasByPath => aurasByPath;

    public IObservableCache<IAuraModel, string> ModelsById => modelsById;

    public IObservableCache<IAuraViewModel, string> AurasById => aurasById;

    public IObservableCache<IAuraFolderModel, string> FoldersById => foldersById;

    public IObservableCache<IAuraFolderModel, string> FoldersByPath => foldersByPath;

    public IObservableList<IAuraViewModel> AuraList => auraList;

    public IObservableList<IAuraModel> AuraModelList => auraModelList;

    public IObservableList<IAuraFolderModel> FolderList => folderList;

    public IAuraRepository AuraRepository => auraRepository;

    /// <summary>
    /// Both flags read the latch directly, so this class keeps no pause or busy state of its own.
    /// </summary>
    public bool IsPaused => sharedResourceLatch.IsPaused;

    public bool IsBusy => sharedResourceLatch.IsBusy;

    /// <summary>
    /// The returned IDisposable belongs to the caller, who disposes it to leave the scope.
    /// </summary>
    public IDisposable Busy()
    {
        return sharedResourceLatch.Busy();
    }

    public IDisposable Pause()
    {
        return sharedResourceLatch.Pause();
    }

    /// <summary>
    /// Only items failing HasInvalidId's check get a fresh id from the generator; items that
    /// already have valid ids keep them.
    /// </summary>
    private void AssignMissingIds(IEnumerable<OverlayAuraProperties> auras)
    {
        foreach (var item in auras.Where(HasInvalidId))
        {
            item.Id = idGenerator.Next();
        }
    }

    /// <summary>
    /// Passing the shared Default instance throws, so it never receives an id. Because Where is
    /// lazy, the throw happens partway through the loop, after earlier items were already given
    /// ids.
    /// </summary>
    private static bool HasInvalidId(AuraModelProperties properties)
    {
        if (ReferenceEquals(properties, OverlayAuraProperties.Default))
        {
            throw new ApplicationException("OverlayAuraProperties.Default:");
        }

        return !properties.HasValidId;
    }

    private bool CanUndoCloseTab()
    {
        return !recentlyClosedTabs.IsEmpty;
    }

    public IReadOnlyList<IAuraFolderModel> GetDirectories(string path)
    {
        return FoldersByPath.Items.Where(x => PathUtils.IsParentDir(path, x.FullPath)).ToArray();
    }

    public IReadOnlyList<IAuraViewModel> GetAuras(string path)
    {
        return AurasByPath.Items.Where(x => PathUtils.IsParentDir(path, x.FullPath)).ToArray();
    }

    /// <summary>
    /// Folders come first, followed by auras, and each group keeps the order of its cache's Items.
    /// </summary>
    public IReadOnlyList<IAuraItemModel> GetTreeItems(string path)
    {
        IReadOnlyList<IAuraFolderModel> directories = GetDirectories(path);
        IReadOnlyList<IAuraViewModel> auras = GetAuras(path);
        List<IAuraItemModel> list = new List<IAuraItemModel>();
        list.AddRange(directories);
        list.AddRange(auras);
        return list;
    }

    /// <summary>
    /// Uses IsDirOrSubDir instead of the IsParentDir test used by the other path queries.
    /// </summary>
    private IReadOnlyList<AuraViewModel> GetTabsInDirectory(string path)
    {
        return TabListByPath.Items.Where(x => PathUtils.IsDirOrSubDir(path, x.FullPath)).ToArray();
    }

    /// <summary>
    /// Hands back a single slot and ignores the count returned by the semaphore.
    /// </summary>
    private void ReleaseSlot()
    {
        concurrencyLimiter.Release();
    }

    /// <summary>
    /// Looks up by Id only and returns an empty Optional when no tab has that Id; the path in the
    /// properties is not consulted.
    /// </summary>
    private Optional<AuraViewModel> LookupTab(OverlayAuraProperties properties)
    {
        return TabListById.Lookup(properties.Id);
    }

    /// <summary>
    /// Looks up by Id in the id-keyed folder cache and returns an empty Optional when no folder
    /// matches.
    /// </summary>
    private Optional<IAuraFolderModel> LookupFolder(AuraFolderProperties properties)
    {
        return FoldersById.Lookup(properties.Id);
    }
}
