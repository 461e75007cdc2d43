/*
 * Keeps the open aura tabs in a keyed cache, adds new or restored auras to it, and serializes
 * access through a semaphore. AddAuras pauses and rents the shared latch, optionally gives new
 * ids, then rejects the whole batch if any id is already open or still invalid. It builds every
 * view model before adding any to the cache, so if one build fails, none is added. UndoClose takes
 * saved properties from the closed-aura buffer and re-adds them with their ids kept.
 * TabSubscriptions keeps one disposable per tab id, and disposing it stops that tab's model feed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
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
    internal sealed partial class AuraTabManager : CloseableReactiveObject, AuraSharedContext
    {
        private static readonly IFluentLog Log = typeof(AuraTabManager).PrepareLogger();

        private static readonly int DirectoryAuraCountThreshold;
        private static readonly int SecondaryAuraCountThreshold;

        private static readonly MessageBoxElement[] ConflictResolutionButtons;

        /// <summary>
        /// UndoClose takes entries from the back of this buffer, so it restores the most recently
        /// stored properties first.
        /// </summary>
        private readonly CircularBuffer<OverlayAuraProperties> closedAuras;
        private readonly IUiSharedResourceLatch sharedResourceLatch;
        private readonly AuraTreeContext auraTree;
        private readonly IMessageBoxService messageBoxService;
        private readonly IAuraPropertiesSerializer propertiesSerializer;
        private readonly IUniqueIdGenerator idGenerator;
        private readonly IFactory<AuraItemViewModel, OverlayAuraProperties> auraViewModelFactory;
        /// <summary>
        /// The cache is keyed by the Id from IHasId. AddOrUpdate would replace a tab that has the
        /// same key, which is why AddAuras refuses ids that are already present.
        /// </summary>
        private readonly SourceCache<AuraTreeItemViewModel, string> tabs = new(x => ((IHasId)x).Id);
        private readonly AsyncSemaphore tabSemaphore;
        private readonly IObservableCache<AuraTreeItemViewModel, string> tabListById;
        private readonly IObservableCache<IAuraModel, string> modelsById;
        private readonly IObservableCache<IAuraViewModel, string> aurasById;
        private readonly ReadOnlyObservableCollection<IAuraViewModel> auraList;
        public CommandWrapper UndoCloseTabCommand { get; }
        public CommandWrapper CloseTabCommand { get; }
        public CommandWrapper DuplicateTabCommand { get; }

        /// <summary>
        /// Blocks until the semaphore grants a slot. If the token is cancelled first,
        /// SemaphoreSlim.Wait throws OperationCanceledException and no lock is taken. The returned
        /// disposable releases the slot, and Rx runs that action only once.
        /// </summary>
        public IDisposable LockWhileRunning(CancellationToken cancellationToken)
        {
            tabSemaphore.WaitWithToken(cancellationToken);
            return Disposable.Create(ReleaseLock);
        }

        public IDisposable Pause()
        {
            return sharedResourceLatch.Pause();
        }

        public IComplexAuraTrigger SystemTrigger { get; }
        public IObservableCache<AuraTreeItemViewModel, string> TabListById => tabListById;
        public IObservableCache<IAuraModel, string> ModelsById => modelsById;
        public IObservableCache<IAuraViewModel, string> AurasById => aurasById;
        public ReadOnlyObservableCollection<IAuraViewModel> AuraList => auraList;

        /// <summary>
        /// With assignNewIds false, the properties keep their ids, which is how UndoClose restores
        /// a tab. The params array is copied into a new list for AddAuras.
        /// </summary>
        public AuraTreeItemViewModel[] AddOrRestoreAuras(bool assignNewIds, params OverlayAuraProperties[] includedProperties)
        {
            return AddAuras(assignNewIds, new List<OverlayAuraProperties>(includedProperties));
        }

        public bool IsPaused => sharedResourceLatch.IsPaused;

        public AuraTreeItemViewModel[] GetDependentAuras(params AuraTreeItemViewModel[] viewModels)
        {
            // For each view model, the lambda flattens the trigger, three action and cores lists,
            // keeps values that implement IHasLinkedAuraIds, and gathers their LinkedAuraIds. That
            // selector and the view models are then passed on to ykpswugdbh.
            return ykpswugdbh(x =>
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
            }, viewModels);
        }

        private AuraTreeItemViewModel[] AddAuras(bool assignNewIds, List<OverlayAuraProperties> includedProperties)
        {
            // The pause and the rent are held for the whole method and are disposed in reverse
            // order when it returns or throws.
            using var paused = Pause();
            using var rent = sharedResourceLatch.Rent();
            if (assignNewIds)
            {
                // Ids are assigned before the duplicate check so that freshly generated ids are
                // checked as well.
                includedProperties = AssignNewIds(includedProperties);
            }

            // This only compares against tabs already in the cache. For example, if an incoming
            // aura has Id "a" and an open tab has Id "a", the call throws and nothing is added.
            var existingTabs = FindExistingTabs(tabs.Items, includedProperties).ToArray();
            if (existingTabs.Any())
            {
                throw new ArgumentException(StringTable.dcftodgxsh(2462) + existingTabs.Select(x => new { x.auraProperties.Id, x.auraProperties.Name, x.existingAura.FullPath }).DumpToString());
            }

            // RequiresNewId also throws if the shared Default instance is passed in.
            var unknownTabs = includedProperties.Where(RequiresNewId).ToArray();
            if (unknownTabs.Any())
            {
                throw new ArgumentException(StringTable.dcftodgxsh(2509) + unknownTabs.Select(x => new { x.Id, x.Name, x.Path }).DumpToString());
            }

            // Every item is built before any is added, so an exception here stops the batch while
            // the cache is still untouched.
            var result = new List<AuraTreeItemViewModel>();
            foreach (var includedProperty in includedProperties)
            {
                try
                {
                    var item = ykpswugdao(includedProperty);
                    result.Add(item);
                }
                catch (Exception e)
                {
                    Log.Warn(StringTable.dcftodgxsh(2104) + includedProperty.Name + StringTable.dcftodgxsh(2065) + includedProperty.DumpToTextRaw());
                    throw new ApplicationException(StringTable.dcftodgxsh(2104) + includedProperty.Name, e);
                }
            }

            foreach (var x in result)
            {
                // The logged count is the number of tabs before this item is added.
                Log.Debug(string.Format(StringTable.dcftodgxsh(2150), x, tabs.Count));
                tabs.AddOrUpdate(x);
            }

            return result.ToArray();
        }

        private List<OverlayAuraProperties> AssignNewIds(List<OverlayAuraProperties> includedProperties)
        {
            // Ids are changed in place on the caller's objects, and the same list is returned.
            foreach (var x in includedProperties.Where(RequiresNewId)) x.Id = idGenerator.Next();
            return includedProperties;
        }

        private static bool RequiresNewId(AuraModelProperties x)
        {
            // This rejects the shared default instance by reference, so it never gets an id and is
            // never added as a tab.
            if (ReferenceEquals(x, OverlayAuraProperties.Default))
            {
                throw new ApplicationException(StringTable.dcftodgxsh(2122));
            }

            return x.HasValidId == false;
        }

        private static IEnumerable<(OverlayAuraProperties auraProperties, AuraTreeItemViewModel existingAura)> FindExistingTabs(IEnumerable<AuraTreeItemViewModel> existingViewModels, IEnumerable<OverlayAuraProperties> includedProperties)
        {
            // Each incoming aura does a linear search over the existing tabs. The query is lazy
            // and only runs when the caller calls ToArray.
            return includedProperties.Select(x => new { auraProperties = x, existingAura = existingViewModels.FirstOrDefault(e => e.Id == x.Id) })
                                     .Where(x => x.existingAura != null)
                                     .Select(x => (x.auraProperties, x.existingAura));
        }

        private bool CanDuplicate(object usage)
        {
            // Duplicating is allowed for the same two kinds of object that CanClose accepts.
            return usage is AuraTreeItemViewModel || usage is ITreeViewItemViewModel;
        }

        private bool CanUndoClose()
        {
            return closedAuras.IsEmpty == false;
        }

        private void UndoClose()
        {
            var canUndo = CanUndoClose();
            if (!canUndo)
            {
                return;
            }

            var restored = closedAuras.PopBack();
            AddOrRestoreAuras(false, restored);
            // Refreshes the command's enabled state, because popping may have emptied the buffer.
            UndoCloseTabCommand.RaiseCanExecuteChanged();
        }

        private bool CanClose(object usage)
        {
            switch (usage)
            {
                case AuraTreeItemViewModel _:
                    return true;
                case ITreeViewItemViewModel _:
                    return true;
                default:
                    return false;
            }
        }

        private static string GetCopyName(string name)
        {
            // The copy name is the original name plus a fixed suffix taken from the string table.
            return name + StringTable.dcftodgxsh(3876);
        }

        /// <summary>
        /// Only newValue is used; minimumCount has no effect here.
        /// </summary>
        private void UpdateMaximumCount((int minimumCount, int newValue) settings)
        {
            tabSemaphore.MaximumCount = settings.newValue;
        }

        private void ReleaseLock()
        {
            tabSemaphore.Release();
        }

        private sealed class AsyncSemaphore : DisposableReactiveObject
        {
            private readonly SemaphoreSlim semaphore;
            private readonly CancellationTokenSource cancellationTokenSource;
            private int maximumCount;
            private int pendingCount;

            public int CurrentCount => semaphore.CurrentCount;

            /// <summary>
            /// This is a stored number only. The SemaphoreSlim's count changes only through Wait
            /// and Release.
            /// </summary>
            public int MaximumCount
            {
                get => maximumCount;
                set => maximumCount = value;
            }

            public int Release()
            {
                // SemaphoreSlim.Release returns the previous count. It throws
                // SemaphoreFullException if the count would go past the semaphore's own maximum.
                return semaphore.Release();
            }

            public int ReleaseCount(int releaseCount)
            {
                return semaphore.Release(releaseCount);
            }

            public void Wait()
            {
                semaphore.Wait();
            }

            /// <summary>
            /// Blocks the calling thread, and throws OperationCanceledException once the token is
            /// cancelled.
            /// </summary>
            public void WaitWithToken(CancellationToken cancellationToken)
            {
                semaphore.Wait(cancellationToken);
            }

            private void PulseWaiters()
            {
                // This wakes threads that use Monitor.Wait on the semaphore object. It does not
                // affect threads waiting inside SemaphoreSlim.Wait.
                lock (semaphore)
                {
                    Monitor.PulseAll(semaphore);
                }
            }
        }

        /// <summary>
        /// Keeps one CompositeDisposable per tab id, holding the subscription that feeds that tab's
        /// model into modelSource. Both fields are public and must be set before use.
        /// </summary>
        private sealed class TabSubscriptions
        {
            public Dictionary<string, IDisposable> tabDisposables;
            public SourceCache<IAuraModel, string> modelSource;

            public void TrackTab(AuraTreeItemViewModel aura)
            {
                if (string.IsNullOrEmpty(aura.Id))
                {
                    throw new ArgumentException(string.Format(StringTable.dcftodgxsh(4012), aura));
                }

                var triggerDisposable = new CompositeDisposable();
                // A second TrackTab for the same id throws here, before populating, so the
                // subscription already stored for that id is left alone.
                if (tabDisposables.TryAdd(aura.Id, triggerDisposable) == false)
                {
                    throw new ArgumentException(string.Format(StringTable.dcftodgxsh(3989), aura));
                }

                // The PopulateFrom subscription is added to the tab's composite, so UntrackTab can
                // end it by disposing that composite.
                modelSource
                    .PopulateFrom(aura.Model.Triggers, aura.Model.OnEnterActions, aura.Model.WhileActiveActions, aura.Model.OnExitActions)
                    .AddTo(triggerDisposable);
            }

            public void UntrackTab(AuraTreeItemViewModel aura)
            {
                if (string.IsNullOrEmpty(aura.Id))
                {
                    throw new ArgumentException(string.Format(StringTable.dcftodgxsh(4089), aura));
                }

                // An id that was never tracked, or was already untracked, throws here instead of
                // failing silently.
                if (tabDisposables.Remove(aura.Id, out var disposable) == false)
                {
                    throw new ArgumentException(string.Format(StringTable.dcftodgxsh(3616), aura));
                }

                disposable.Dispose();
            }
        }
    }
}
