/*
 * Keeps the set of aura tabs, keyed by string, and imports aura property sets into it as tree view
 * models. Each import runs under a UI pause and a rented latch token. It gives ids to auras that
 * lack them unless asked to keep them, and rejects any aura whose id already belongs to a tab. It
 * builds every view model before adding any, and only then pushes them into the tab cache. A
 * nested semaphore gate hands out load slots: callers block in AcquireLoadSlot and return the slot
 * by disposing the handle they get back.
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
using PoeShared.Dialogs.Services;
using PoeShared.Dialogs.ViewModels;
using PoeShared.Logging;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI;

namespace LorraLia.UI.Core.Services
{
    internal sealed partial class AuraTabService : CloseableReactiveObject, IAuraTabService, ISharedContext
    {
        private static readonly IFluentLog Log;
        private static readonly int ConfirmationThreshold;
        private static readonly int UndoBufferSize;
        private static readonly MessageBoxElement[] ConflictButtons;

        private readonly CircularBuffer<OverlayAuraProperties> closedAuras;
        private readonly IUiSharedResourceLatch uiLatch;
        private readonly AuraTreeService auraTreeService;
        private readonly IMessageBoxService messageBoxService;
        private readonly AuraDirectoryMapper directoryMapper;
        private readonly IUniqueIdGenerator idGenerator;
        private readonly IFactory<OverlayAuraViewModel, OverlayAuraProperties> auraViewModelFactory;
        private readonly SourceCache<AuraTreeItemViewModel, string> tabsSource;
        /// <summary>
        /// Its semaphore starts with no free slots, so AcquireLoadSlot waits until some Release
        /// adds one.
        /// </summary>
        private readonly AuraTabService.ConcurrencyGate loadGate;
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
        /// Blocks until the gate has a free slot or the token is cancelled. On cancellation the
        /// wait throws OperationCanceledException, no slot is taken and no handle is returned. The
        /// handle comes from Disposable.Create, so ReleaseLoadSlot runs only on its first Dispose.
        /// </summary>
        public IDisposable AcquireLoadSlot(CancellationToken cancellationToken)
        {
            loadGate.AcquireCancellable(cancellationToken);
            return Disposable.Create(ReleaseLoadSlot);
        }

        public IDisposable Pause()
        {
            return uiLatch.Pause();
        }

        public IComplexAuraTrigger SystemTrigger => systemTrigger;

        public IObservableCache<AuraTreeItemViewModel, string> TabListById => tabListById;

        public IObservableCache<IAuraViewModel, string> AurasById => aurasById;

        public ReadOnlyObservableCollection<IAuraViewModel> AuraList => auraList;

        /// <summary>
        /// ToList copies the array into a new list, but the property objects stay shared, so ids
        /// assigned during the import are written into the caller's own objects.
        /// </summary>
        public AuraTreeItemViewModel[] ImportAuras(bool preserveIds, params OverlayAuraProperties[] auras)
        {
            return AddAuras(preserveIds, auras.ToList());
        }

        public bool IsPaused => uiLatch.IsPaused;

        public AuraTreeItemViewModel[] CollectLinkedIds(params AuraTreeItemViewModel[] items)
        {
            // The selector given to wuynqdmjdz casts each item to
            // IAuraModel<OverlayAuraProperties>, so an item of another type throws
            // InvalidCastException.
            return wuynqdmjdz(x =>
            {
                var properties = ((IAuraModel<OverlayAuraProperties>)x).Properties;
                var metadataLists = new[]
                {
                    properties.TriggerProperties,
                    properties.OnEnterActionProperties,
                    properties.WhileActiveActionProperties,
                    properties.OnExitActionProperties,
                    properties.CoresProperties
                };
                // Only metadata values that implement IHasLinkedAuraIds contribute. Their
                // LinkedAuraIds from the trigger, action and core lists are flattened into one
                // array, with repeats kept.
                return metadataLists
                    .SelectMany(list => list)
                    .Select(metadata => metadata.Value)
                    .OfType<IHasLinkedAuraIds>()
                    .SelectMany(linked => linked.LinkedAuraIds)
                    .ToArray();
            }, items);
        }

        private AuraTreeItemViewModel[] AddAuras(bool preserveIds, List<OverlayAuraProperties> auras)
        {
            // Both the pause and the rented token are disposed when the method exits, including
            // when a check below throws.
            using var syncContextPause = Pause();
            using var token = uiLatch.Rent();

            if (!preserveIds)
            {
                // This step is skipped when preserveIds is true, so in that case every aura must
                // already carry a valid id, or the check at the array below rejects the whole
                // batch.
                auras = AssignMissingIds(auras);
            }

            // ToArray runs the lazy lookup once, against the tabs as they stand before anything is
            // added. It only finds clashes with existing tabs, not between two auras in the same
            // batch.
            var source = FindExistingAuras(tabsSource.Items, auras).ToArray();
            if (source.Any())
            {
                throw new ArgumentException(Messages.loqsmwdxkc(87) +
                                            source.Select(x => new
                                            {
                                                x.auraProperties.Id,
                                                x.auraProperties.Name,
                                                ((IAuraViewModel)x.existingAura).FullPath
                                            }).DumpToString());
            }

            var array = auras.Where(NeedsNewId).ToArray();
            if (array.Any())
            {
                throw new ArgumentException(Messages.loqsmwdxkc(4) + array.Select(x => new
                {
                    x.Id,
                    x.Name,
                    x.Path
                }).DumpToString());
            }

            // All view models are built before any is added. If the third of five auras fails, the
            // tab cache is left unchanged, and the ApplicationException carries the original
            // exception as its inner exception.
            var list = new List<AuraTreeItemViewModel>();
            foreach (var item in auras)
            {
                try
                {
                    var auraTreeItem = ojkcbcuyqq(item);
                    list.Add(auraTreeItem);
                }
                catch (Exception ex)
                {
                    Log.Warn(Messages.loqsmwdxkc(49) + item.Name + Messages.loqsmwdxkc(200) + item.DumpToTextRaw());
                    throw new ApplicationException(Messages.loqsmwdxkc(49) + item.Name, ex);
                }
            }

            foreach (var item2 in list)
            {
                Log.Debug(string.Format(Messages.loqsmwdxkc(223), item2, tabsSource.Count));
                // AddOrUpdate replaces the entry if the cache already holds that key.
                tabsSource.AddOrUpdate(item2);
            }

            return list.ToArray();
        }

        private List<OverlayAuraProperties> AssignMissingIds(List<OverlayAuraProperties> auras)
        {
            // Changes the given objects in place and returns the same list instance it received.
            foreach (var overlayAura in from x in auras
                     where NeedsNewId(x)
                     select x)
            {
                overlayAura.Id = idGenerator.Next();
            }

            return auras;
        }

        private static bool NeedsNewId(AuraModelProperties properties)
        {
            // This guard protects the shared Default instance, which AssignMissingIds would
            // otherwise overwrite with a fresh id.
            if (ReferenceEquals(properties, OverlayAuraProperties.Default))
            {
                throw new ApplicationException(Messages.loqsmwdxkc(131));
            }

            return !properties.IsValidId;
        }

        private static IEnumerable<(OverlayAuraProperties auraProperties, AuraTreeItemViewModel existingAura)> FindExistingAuras(
          IEnumerable<AuraTreeItemViewModel> existingTabs,
          IEnumerable<OverlayAuraProperties> auras)
        {
            // Scans the tabs linearly for each aura, so 4 auras against 10 tabs cost up to 40 id
            // comparisons.
            return from x in auras.Select(aura =>
                       new
                       {
                           auraProperties = aura,
                           existingAura = existingTabs.FirstOrDefault(y => ((IAuraViewModel)y).Id == aura.Id)
                       })
                   where x.existingAura != null
                   select (x.auraProperties, x.existingAura);
        }

        private bool CanMove(object item)
        {
            var flag = item is AuraTreeItemViewModel or ITreeViewItemViewModel;
            return flag;
        }

        private bool HasClosedAuras()
        {
            return !closedAuras.IsEmpty;
        }

        private bool CanRemove(object item)
        {
            var flag = item is AuraTreeItemViewModel or ITreeViewItemViewModel;
            return flag;
        }

        private static string AppendSuffix(string value)
        {
            return value + Messages.loqsmwdxkc(285);
        }

        private void UpdateMaximumCount((int CurrentCount, int MaximumCount) counts)
        {
            // Only the MaximumCount element is stored; the CurrentCount element of the tuple is
            // not used here.
            loadGate.MaximumCount = counts.MaximumCount;
        }

        private void ReleaseLoadSlot()
        {
            // SemaphoreSlim.Release throws SemaphoreFullException if the count would go above the
            // maximum set in the gate's constructor.
            loadGate.Release();
        }

        private sealed partial class ConcurrencyGate : DisposableReactiveObject
        {
            private readonly SemaphoreSlim semaphore;
            private int maximumCount;
            private int counter;
            private readonly CancellationTokenSource cancellationTokenSource = new();

            public ConcurrencyGate()
            {
                // The initial count is zero, so no slot exists until something calls Release or
                // ReleaseMany.
                semaphore = new SemaphoreSlim(0, NumericConstants.loqsmwdxkf(73));
                Task.Run(wawxrhnung).AddTo(Anchors);
                // When Anchors is disposed, PulseWaiters wakes every thread blocked in
                // Monitor.Wait on the semaphore object.
                Disposable.Create(PulseWaiters).AddTo(Anchors);
            }

            public int CurrentCount => semaphore.CurrentCount;

            public int MaximumCount
            {
                get => maximumCount;
                set => maximumCount = value;
            }

            /// <summary>
            /// Returns the semaphore's count as it was before this release.
            /// </summary>
            public int Release()
            {
                return semaphore.Release();
            }

            public int ReleaseMany(int releaseCount)
            {
                return semaphore.Release(releaseCount);
            }

            public void Acquire()
            {
                // Has no timeout or token, so it blocks until some other caller releases a slot.
                semaphore.Wait();
            }

            public void AcquireCancellable(CancellationToken cancellationToken)
            {
                semaphore.Wait(cancellationToken);
            }

            private void PulseWaiters()
            {
                lock (semaphore)
                {
                    Monitor.PulseAll(semaphore);
                }
            }
        }
    }
}
