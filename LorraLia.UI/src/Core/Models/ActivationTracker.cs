/*
 * Tracks an active, inactive and paused state by funnelling activity events through a single
 * consumer loop into a Stateless state machine, and publishes timestamped snapshots on three Rx
 * subjects. Producers call Enqueue, which drops an event equal to the last queued one and pulses
 * the queue's monitor. ProcessQueue, run with a CancellationToken as its state, drains all pending
 * events, collapses them into one trigger with PickLatest and fires it. TimerContext holds the
 * timer and tick helpers, and ShutdownContext stops the loop by cancelling, pulsing and then
 * waiting on the loop task. AuraLoaderViewModel rebuilds its model from IsLoaded and IsArchived
 * under a UI latch and exposes the model's IsActive as a nullable value.
 */
namespace LorraLia.UI.Core.Models
{
    internal sealed class ActivationTracker : PoeShared.Scaffolding.DisposableReactiveObject, LorraLia.UI.Core.Models.IActivationTracker, PoeShared.Scaffolding.IDisposableReactiveObject, System.IDisposable, System.ComponentModel.INotifyPropertyChanged
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(ActivationTracker));
        /// <summary>
        /// Lower bound that ClampPeriod applies to any requested period; a requested value at or
        /// below it is replaced by it.
        /// </summary>
        private static readonly System.TimeSpan MinWhileActivePeriod = System.TimeSpan.FromMilliseconds(IntConstants.pewuwtofke(2));
        private readonly PoeShared.IClock clock;
        private readonly System.Reactive.Subjects.ISubject<ActivationTracker.IActivityState> whenActivated;
        private readonly System.Reactive.Subjects.ISubject<ActivationTracker.IActivityState> whenDeactivated;
        private readonly System.Reactive.Subjects.ISubject<ActivationTracker.IActivityState> whileActive;
        /// <summary>
        /// Producers push on the right and the worker pops from the left; duplicate suppression in
        /// Enqueue compares against the right end.
        /// </summary>
        private readonly DequeNet.ConcurrentDeque<ActivationTracker.ActivityEvent> queue;
        /// <summary>
        /// Driven only by ProcessQueue on the worker, so triggers are fired one at a time in queue
        /// order; OnDeactivated also fires None from inside a transition handler.
        /// </summary>
        private readonly Stateless.StateMachine<ActivationTracker.TrackerState, ActivationTracker.ActivityEvent> stateMachine;
        /// <summary>
        /// Holds the subscriptions that live while the tracker is active; assigning null disposes
        /// the current one, which is how OnDeactivated tears them down.
        /// </summary>
        private readonly System.Reactive.Disposables.SerialDisposable activeAnchors;
        /// <summary>
        /// Its token is the state object ProcessQueue expects; ShutdownContext cancels and then
        /// disposes it, so it cannot be reused after Stop.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource cancellationTokenSource;
        private System.TimeSpan whileActivePeriod;
        private bool isActive;
        private bool isPaused;

        /// <summary>
        /// A live count from the concurrent deque, so it can change between the read and any use of
        /// it.
        /// </summary>
        public int ItemsInQueue
        {
            get { return queue.Count; }
        }

        /// <summary>
        /// RaiseAndSetIfChanged stores the value and raises PropertyChanged only when the new value
        /// differs from the stored one.
        /// </summary>
        public bool IsActive
        {
            get { return isActive; }
            set { RaiseAndSetIfChanged(ref isActive, value, StringConstants.pewuwtofjy(12877)); }
        }

        public bool IsPaused
        {
            get { return isPaused; }
            set { RaiseAndSetIfChanged(ref isPaused, value, StringConstants.pewuwtofjy(12854)); }
        }

        public System.TimeSpan WhileActivePeriod
        {
            get { return whileActivePeriod; }
            set { RaiseAndSetIfChanged(ref whileActivePeriod, value, StringConstants.pewuwtofjy(12863)); }
        }

        public System.IObservable<ActivationTracker.IActivityState> WhenActivated
        {
            get { return whenActivated; }
        }

        public System.IObservable<ActivationTracker.IActivityState> WhileActive
        {
            get { return whileActive; }
        }

        public System.IObservable<ActivationTracker.IActivityState> WhenDeactivated
        {
            get { return whenDeactivated; }
        }

        /// <summary>
        /// Reads the clock and both flags at call time, so a snapshot reflects the state when it
        /// was published, not when the event was queued.
        /// </summary>
        private ActivationTracker.IActivityState CreateSnapshot()
        {
            return new ActivationTracker.ActivitySnapshot { Timestamp = clock.Now, IsActive = isActive, IsPaused = isPaused };
        }

        /// <summary>
        /// Called from any thread; the lock and the Pulse must stay together so a worker blocked in
        /// ProcessQueue's Monitor.Wait is woken for every event that is actually pushed.
        /// </summary>
        private void Enqueue(ActivationTracker.ActivityEvent activityEvent)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug(string.Format(StringConstants.pewuwtofjy(12841), activityEvent, queue.Count));
            }

            lock (queue)
            {
                // Suppresses only back-to-back repeats: queuing Activation, Activation keeps one,
                // while Activation, Deactivation, Activation keeps all three.
                if (queue.TryPeekRight(out var lastEvent) && lastEvent == activityEvent)
                {
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(string.Format(StringConstants.pewuwtofjy(13029), activityEvent, queue.Count));
                    }
                    return;
                }

                queue.PushRight(activityEvent);
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(string.Format(StringConstants.pewuwtofjy(12974), activityEvent, queue.Count));
                }
                // Pulse wakes at most one waiter, which is enough because the single worker drains
                // everything after waking.
                System.Threading.Monitor.Pulse(queue);
            }
        }

        /// <summary>
        /// Runs until cancellation or an unhandled exception; in both cases the exception is logged
        /// here and the loop ends without rethrowing, so a failing Fire stops all further
        /// processing.
        /// </summary>
        private void ProcessQueue(object state)
        {
            try
            {
                // A state that is not a CancellationToken makes the loop exit at once without
                // processing anything.
                if (!(state is System.Threading.CancellationToken cancellationToken))
                {
                    return;
                }

                // Reused across iterations and cleared after each fire, so each batch holds only
                // events popped since the previous trigger.
                var events = new System.Collections.Generic.List<ActivationTracker.ActivityEvent>();
                while (!cancellationToken.IsCancellationRequested)
                {
                    while (queue.TryPopLeft(out var item))
                    {
                        events.Add(item);
                    }

                    // Waits only when nothing was drained; the emptiness and cancellation checks
                    // are repeated under the lock so an event pushed or a cancel made before Wait
                    // is not missed.
                    if (!System.Linq.Enumerable.Any(events))
                    {
                        lock (queue)
                        {
                            if (queue.IsEmpty && !cancellationToken.IsCancellationRequested)
                            {
                                if (Log.IsDebugEnabled)
                                {
                                    Log.Debug(StringConstants.pewuwtofjy(13695));
                                }
                                // Blocks with no timeout; only Enqueue's Pulse or
                                // ShutdownContext.Stop's Pulse wakes it.
                                System.Threading.Monitor.Wait(queue);
                            }
                        }

                        if (Log.IsDebugEnabled)
                        {
                            Log.Debug(string.Format(StringConstants.pewuwtofjy(13645), queue.Count));
                        }
                        // After waking for shutdown this throws OperationCanceledException, which
                        // the catch below treats as a normal exit.
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    else
                    {
                        if (Log.IsDebugEnabled && events.Count > 1)
                        {
                            Log.Debug(string.Format(StringConstants.pewuwtofjy(13591), stateMachine.State, string.Join(StringConstants.pewuwtofjy(13812), events)));
                        }

                        // A batch is reduced to one trigger seeded with None: Activation,
                        // Unchanged, Unchanged gives Activation; Activation, Deactivation gives
                        // Deactivation; Unchanged, Activation gives Activation. The delegate is
                        // created once and cached in DelegateCache.
                        var trigger = events.Count == 1
                            ? events[0]
                            : System.Linq.Enumerable.Aggregate(events, ActivationTracker.ActivityEvent.None, ActivationTracker.DelegateCache.PickLatestFunc ?? (ActivationTracker.DelegateCache.PickLatestFunc = ActivationTracker.DelegateCache.Instance.PickLatest));
                        events.Clear();
                        if (Log.IsDebugEnabled)
                        {
                            Log.Debug(string.Format(StringConstants.pewuwtofjy(13815), trigger, stateMachine.State));
                        }
                        // Fired on the worker thread, so state-machine handlers and the subjects
                        // they push to run on that thread.
                        stateMachine.Fire(trigger);
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();
            }
            catch (System.OperationCanceledException)
            {
                // Expected path for shutdown, reached through ThrowIfCancellationRequested after
                // Stop cancels and pulses.
                Log.Debug(StringConstants.pewuwtofjy(13801));
            }
            catch (System.Exception e)
            {
                Log.Error(StringConstants.pewuwtofjy(13728), e);
            }
            finally
            {
                Log.Debug(StringConstants.pewuwtofjy(13706));
            }
        }

        /// <summary>
        /// Immutable value handed to subscribers; init-only properties mean observers cannot change
        /// a published snapshot.
        /// </summary>
        private sealed record ActivitySnapshot : ActivationTracker.IActivityState
        {
            public System.DateTime Timestamp { get; init; }
            public bool IsActive { get; init; }
            public bool IsPaused { get; init; }
        }

        /// <summary>
        /// Captures the owner and scheduler for the timer and tick helpers; its methods reach the
        /// owner's private state directly.
        /// </summary>
        private sealed class TimerContext
        {
            public ActivationTracker Owner;
            public System.Reactive.Concurrency.IScheduler Scheduler;
            public System.Func<System.TimeSpan, System.IObservable<long>> TimerFactory;
            public System.Func<long, bool> TickPredicate;
            public System.Action TickAction;
            public TimerContext()
            {}

            internal System.IObservable<long> CreateTimer(System.TimeSpan period)
            {
                // A negative or MaxValue period yields an empty sequence, so no ticks are produced
                // and no timer is scheduled.
                if (period < System.TimeSpan.Zero || period == System.TimeSpan.MaxValue)
                {
                    return System.Reactive.Linq.Observable.Empty<long>();
                }
                // First tick is due immediately and then repeats every period on the captured
                // scheduler.
                return System.Reactive.Linq.Observable.Timer(System.DateTimeOffset.Now, period, Scheduler);
            }

            /// <summary>
            /// Ignores the tick number and filters ticks out while the owner is paused.
            /// </summary>
            internal bool ShouldTick(long tick)
            {
                return !Owner.isPaused;
            }

            /// <summary>
            /// Queues Unchanged, which PickLatest lets a preceding Activation or Deactivation in
            /// the same batch win over.
            /// </summary>
            internal void EnqueueActivation()
            {
                Owner.Enqueue(ActivationTracker.ActivityEvent.Unchanged);
            }

            internal void PublishWhileActive()
            {
                Owner.whileActive.OnNext(Owner.CreateSnapshot());
            }

            /// <summary>
            /// Order matters: active anchors are disposed before WhenDeactivated subscribers are
            /// notified, and None is fired last from inside the transition.
            /// </summary>
            internal void OnDeactivated(Stateless.StateMachine<ActivationTracker.TrackerState, ActivationTracker.ActivityEvent>.Transition transition)
            {
                Owner.activeAnchors.Disposable = null;
                Owner.whenDeactivated.OnNext(Owner.CreateSnapshot());
                Owner.stateMachine.Fire(ActivationTracker.ActivityEvent.None);
            }
        }

        /// <summary>
        /// Shutdown sequence for the worker loop; it needs both the loop task and the owner reached
        /// through Context.
        /// </summary>
        private sealed class ShutdownContext
        {
            public System.Threading.Tasks.Task LoopTask;
            public ActivationTracker.TimerContext Context;
            public ShutdownContext()
            {}

            internal void Stop()
            {
                try
                {
                    Log.Debug(StringConstants.pewuwtofjy(13331));
                    try
                    {
                        // Cancelling before pulsing ensures the woken worker sees the request in
                        // its checks and throws instead of waiting again.
                        Context.Owner.cancellationTokenSource.Cancel();
                        lock (Context.Owner.queue)
                        {
                            System.Threading.Monitor.Pulse(Context.Owner.queue);
                        }
                        Log.Debug(StringConstants.pewuwtofjy(13552));
                        // Blocks the caller until ProcessQueue returns; calling Stop from the
                        // worker thread itself would never return.
                        LoopTask.Wait();
                        Log.Debug(StringConstants.pewuwtofjy(13535));
                    }
                    finally
                    {
                        Log.Debug(StringConstants.pewuwtofjy(13500));
                        // Disposed in finally so the token source is released even if waiting on
                        // the loop task throws.
                        Context.Owner.cancellationTokenSource.Dispose();
                    }
                }
                catch (System.Exception e)
                {
                    // Failures during shutdown are logged and swallowed, so Stop does not throw to
                    // its caller.
                    Log.Error(StringConstants.pewuwtofjy(13464), e);
                }
            }
        }

        /// <summary>
        /// Shared instance plus static delegate fields that callers fill lazily with the ??=
        /// pattern, so each lambda-style helper is allocated once.
        /// </summary>
        [System.Serializable]
        private sealed class DelegateCache
        {
            public static readonly ActivationTracker.DelegateCache Instance = new ActivationTracker.DelegateCache();
            public static System.Action<Stateless.StateMachine<ActivationTracker.TrackerState, ActivationTracker.ActivityEvent>.Transition> LogTransitionHandler;
            public static System.Func<System.TimeSpan, System.TimeSpan> ClampPeriodFunc;
            public static System.Func<bool, bool, TransitionPair<bool, bool>> CreatePairFunc;
            public static System.Func<TransitionPair<bool, bool>, bool> IsUnchangedFunc;
            public static System.Func<TransitionPair<bool, bool>, ActivationTracker.ActivityEvent> ToEventFunc;
            public static System.Action LogStartupAction;
            public static System.Func<ActivationTracker.ActivityEvent, ActivationTracker.ActivityEvent, ActivationTracker.ActivityEvent> PickLatestFunc;
            public DelegateCache()
            {}

            internal void LogTransition(Stateless.StateMachine<ActivationTracker.TrackerState, ActivationTracker.ActivityEvent>.Transition transition)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(string.Format(StringConstants.pewuwtofjy(14198), transition.Source, transition.Destination, transition.Trigger));
                }
            }

            internal System.TimeSpan ClampPeriod(System.TimeSpan period)
            {
                return period <= MinWhileActivePeriod ? MinWhileActivePeriod : period;
            }

            internal TransitionPair<bool, bool> CreatePair(bool previous, bool current)
            {
                return new TransitionPair<bool, bool>(previous, current);
            }

            /// <summary>
            /// Returns true when the two values differ, so only real changes pass a filter built on
            /// it.
            /// </summary>
            internal bool IsUnchanged(TransitionPair<bool, bool> pair)
            {
                return pair.prev != pair.curr;
            }

            /// <summary>
            /// Maps false to true as Activation and true to false as Deactivation; equal values
            /// have no event and throw NotSupportedException.
            /// </summary>
            internal ActivationTracker.ActivityEvent ToActivityEvent(TransitionPair<bool, bool> pair)
            {
                if (!pair.prev && pair.curr)
                {
                    return ActivationTracker.ActivityEvent.Activation;
                }
                if (pair.prev && !pair.curr)
                {
                    return ActivationTracker.ActivityEvent.Deactivation;
                }
                throw new System.NotSupportedException(string.Format(StringConstants.pewuwtofjy(14165), pair));
            }

            internal void LogStartup()
            {
                Log.Debug(StringConstants.pewuwtofjy(14134));
            }

            /// <summary>
            /// Keeps a real event when an Unchanged follows it; any other next value replaces the
            /// accumulator, so the latest non-Unchanged event of a batch wins.
            /// </summary>
            internal ActivationTracker.ActivityEvent PickLatest(ActivationTracker.ActivityEvent accumulated, ActivationTracker.ActivityEvent next)
            {
                if (accumulated != ActivationTracker.ActivityEvent.None && accumulated != ActivationTracker.ActivityEvent.Unchanged && next == ActivationTracker.ActivityEvent.Unchanged)
                {
                    return accumulated;
                }
                return next;
            }
        }

        /// <summary>
        /// States of the Stateless machine; the numeric values are explicit but only the names are
        /// used in the code shown.
        /// </summary>
        private enum TrackerState : int
        {
            Inactive = 0,
            IsActive = 1,
            Paused = 2,
        }

        /// <summary>
        /// Triggers for the state machine; None seeds PickLatest and is also fired by
        /// OnDeactivated.
        /// </summary>
        private enum ActivityEvent : int
        {
            None = 0,
            Activation = 1,
            Unchanged = 2,
            Deactivation = 3,
        }

        /// <summary>
        /// Read-only view exposed through the three observables; ActivitySnapshot is the only
        /// implementation here.
        /// </summary>
        public interface IActivityState
        {
            System.DateTime Timestamp { get; }
            bool IsActive { get; }
            bool IsPaused { get; }
        }
    }
}

namespace LorraLia.UI.AuraTree.ViewModels
{
    internal sealed partial class AuraLoaderViewModel : AuraViewModelBase
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(AuraLoaderViewModel));
        /// <summary>
        /// One static binder shared by all instances; the rules it holds are registered once in the
        /// static constructor.
        /// </summary>
        private static readonly PropertyBinder.Binder<AuraLoaderViewModel> Binder = new PropertyBinder.Binder<AuraLoaderViewModel>();
        private readonly System.Reactive.Disposables.SerialDisposable modelAnchors;
        private readonly PoeShared.Scaffolding.WPF.IUiSharedResourceLatch uiLatch;
        private readonly PoeShared.Prism.IFactory<LorraLia.Shared.Model.IEyeAuraModel, LorraLia.Shared.Model.IAuraModelController> modelControllerFactory;
        private readonly System.Windows.Input.ICommand loadAuraCommand;
        private readonly System.Windows.Input.ICommand unloadAuraCommand;

        static AuraLoaderViewModel()
        {
            // IsActive is null when there is no model or the view model is not initialized, and
            // otherwise mirrors Model.IsActive.
            Binder.BindIf(x => x.Model != null, x => x.IsInitialized ? x.Model.IsActive : (bool?)null)
                .Else(x => null)
                .To(x => x.IsActive);
        }

        public override System.Windows.Input.ICommand LoadAuraCommand
        {
            get { return loadAuraCommand; }
        }

        public override System.Windows.Input.ICommand UnloadAuraCommand
        {
            get { return unloadAuraCommand; }
        }

        /// <summary>
        /// Always tears down the current model first and recreates it only when the aura is loaded
        /// and not archived, so an unloaded or archived aura ends with Model null.
        /// </summary>
        private void ReloadModel()
        {
            Log.Debug(string.Format(StringConstants.pewuwtofjy(14111), this, new LoadStatePair<bool, bool>(IsLoaded, IsArchived)));
            // The rented latch is held for the whole swap and released when the using block ends,
            // even if CreateModel throws.
            using (uiLatch.Rent())
            {
                // Disposing the old anchors before clearing Model stops the old model's
                // subscriptions from acting on a view model that is being reset.
                modelAnchors.Disposable = null;
                Model = null;
                if (!IsArchived && IsLoaded)
                {
                    // The model and its anchors come back together, so disposing modelAnchors on
                    // the next reload releases exactly this model's subscriptions.
                    var (model, anchors) = CreateModel();
                    Model = model;
                    modelAnchors.Disposable = anchors;
                }
                Log.Debug(Model == null
                    ? string.Format(StringConstants.pewuwtofjy(14293), this)
                    : string.Format(StringConstants.pewuwtofjy(14328), this, Model));
            }
        }

        private void LogModelRequest()
        {
            Log.Debug(string.Format(StringConstants.pewuwtofjy(13886), this));
        }

        private void LoadAura()
        {
            IsLoaded = true;
        }

        private void UnloadAura()
        {
            IsLoaded = false;
        }

        private void RaiseDependentPropertyChanged()
        {
            RaisePropertyChanged(StringConstants.pewuwtofjy(13866));
        }

        private void RaiseSecondaryPropertyChanged()
        {
            RaisePropertyChanged(StringConstants.pewuwtofjy(13841));
        }

        private void LogCleanup()
        {
            Log.Debug(string.Format(StringConstants.pewuwtofjy(13824), this));
        }

        /// <summary>
        /// Copies values between the owner view model and Target; each setter writes to one side
        /// only.
        /// </summary>
        private sealed class ModelSyncContext
        {
            public AuraLoaderViewModel Owner;
            public LorraLia.Shared.Model.IEyeAuraModel Target;
            public ModelSyncContext()
            {}

            internal void SetName(string name)
            {
                Owner.Name = name;
            }

            internal void SetModelProperties(LorraLia.Shared.IAuraProperties properties)
            {
                // The as-cast yields null for null or any other IAuraProperties type, and both
                // cases throw ApplicationException rather than storing a wrong type.
                var modelProperties = properties as LorraLia.UI.Core.Models.AuraModelProperties;
                if (modelProperties == null)
                {
                    throw new System.ApplicationException(string.Format(StringConstants.pewuwtofjy(14067), typeof(LorraLia.UI.Core.Models.AuraModelProperties), properties));
                }
                Owner.ModelProperties = modelProperties;
            }

            /// <summary>
            /// Casts Target to ICanSetName, so a target that does not implement it throws
            /// InvalidCastException.
            /// </summary>
            internal void SetModelName(string name)
            {
                ((LorraLia.Shared.ICanSetName)Target).Name = name;
            }

            /// <summary>
            /// Same cast rule with IAuraContext; a target without it throws InvalidCastException.
            /// </summary>
            internal void SetModelPath(string path)
            {
                ((LorraLia.Shared.IAuraContext)Target).Path = path;
            }

            internal void NotifyNameChanged()
            {
                Owner.RaisePropertyChanged(StringConstants.pewuwtofjy(14024));
            }
        }
    }
}
