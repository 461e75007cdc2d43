/*
 * Runs one activation cycle of a job on the calling thread: it publishes an activation snapshot,
 * keeps publishing while-active snapshots at a fixed interval while IsActive stays true, then
 * publishes a deactivation snapshot. Each snapshot is an immutable record of the clock time and
 * the current IsActive and IsPaused flags. HandleActivation is the entry point and passes the
 * shared cancellation token to RunActivation. The setters raise change notifications only when a
 * value actually changes.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Core.Services
{
    internal sealed partial class ActivityWatcher : DisposableReactiveObject, IAuraActivation
    {
        private readonly CancellationTokenSource cancellationTokenSource;
        private readonly IClock clock;
        private readonly ReplaySubject<bool> isActiveSubject;
        private readonly ISubject<IActivitySnapshot> whenActivated;
        private readonly ISubject<IActivitySnapshot> whenDeactivated;
        private readonly ISubject<IActivitySnapshot> whileActive;
        private readonly SerialDisposable activationAnchor;
        private readonly IFluentLog log;
        private bool isActive;
        private bool isPaused;
        private TimeSpan whileActivePeriod;
        private string name;

        private IFluentLog Log => log;

        public bool IsActive
        {
            get => isActive;
            set => RaiseAndSetIfChanged(ref isActive, value);
        }

        public bool IsPaused
        {
            get => isPaused;
            set => RaiseAndSetIfChanged(ref isPaused, value);
        }

        public TimeSpan WhileActivePeriod
        {
            get => whileActivePeriod;
            set { RaiseAndSetIfChanged(ref whileActivePeriod, value); }
        }

        public string Name
        {
            get => name;
            set => RaiseAndSetIfChanged(ref name, value);
        }

        public IObservable<IActivitySnapshot> WhenActivated => whenActivated;
        public IObservable<IActivitySnapshot> WhileActive => whileActive;

        public IObservable<IActivitySnapshot> WhenDeactivated => whenDeactivated;

        /// <summary>
        /// Lower bound on the sleep between while-active emissions, so a zero or tiny period cannot
        /// turn the loop into a busy spin.
        /// </summary>
        private static readonly TimeSpan MinWhileActivePeriod = TimeSpan.FromMilliseconds(10);

        /// <summary>
        /// Blocks the caller until deactivation. Any exception is logged as a warning, so a failure
        /// before the end means WhenDeactivated is not raised for that run.
        /// </summary>
        private void RunActivation(CancellationToken cancellationToken)
        {
            try
            {
                Log.Debug(() => $@"De-activation task started");
                whenActivated.OnNext(CreateSnapshot());
                Log.Debug(() => $@"De-activation resumed");

                // Clamps the period up to the minimum. For example, a period of 0 becomes 10 ms,
                // while 50 ms stays 50 ms.
                var fixedInterval = MinWhileActivePeriod > WhileActivePeriod ? MinWhileActivePeriod : WhileActivePeriod;
                // TimeSpan.MaxValue means no periodic emissions should happen, so that path waits
                // only for a deactivation signal.
                if (fixedInterval != TimeSpan.MaxValue)
                {
                    Log.Debug(() => $@"Starting job periodic tasks");
                    while (IsActive)
                    {
                        Log.Debug(() => $@"Invoking while-active actions");
                        whileActive.OnNext(CreateSnapshot());
                        Log.Debug(() => $@"While-active resumed");
                        // IsActive is checked again after the emission, so a subscriber that
                        // deactivates the job ends the loop without one more sleep.
                        if (!IsActive)
                        {
                            break;
                        }

                        Log.Debug(() => $@"Starting fixed time interval sleep");
                        TaskExtensions.Sleep(cancellationToken, fixedInterval, Log);
                    }

                    Log.Debug(() => $@"Periodic tasks done");
                }
                else
                {
                    Log.Debug(() => $@"Job period is set to MaxValue, no periodic tasks will be executed");
                    // Blocks on the first false from isActiveSubject and logs every value it sees.
                    // Because it is a ReplaySubject, a false still held in its buffer ends the
                    // wait at once.
                    isActiveSubject.Do(_ => LogDeactivationRequest()).Where(x => !x).Take(1).Wait();
                    Log.Debug(() => $@"Deactivation signal received");
                }

                Log.Debug(() => $@"Deactivation completed, raising WhenDeactivated event");
                whenDeactivated.OnNext(CreateSnapshot());
                Log.Debug(() => $@"Successfully raised WhenDeactivated event");
            }
            catch (Exception e)
            {
                Log.Warn($@"Failed to execute job de-activation logic", e);
            }
        }

        /// <summary>
        /// Captures the state at emission time, so a subscriber sees the values as they were when
        /// the event fired, even if they change later.
        /// </summary>
        private IActivitySnapshot CreateSnapshot()
        {
            return new ActivitySnapshot
            {
                Timestamp = clock.Now,
                IsActive = IsActive,
                IsPaused = IsPaused
            };
        }

        public override string ToString()
        {
            // Name "Foo" gives "Task Foo IsActive=True". A null or empty Name drops the extra
            // space and gives "Task IsActive=False".
            return $@"Task{(string.IsNullOrEmpty(Name) ? string.Empty : " " + Name)} IsActive={IsActive}";
        }

        /// <summary>
        /// The tuple argument is not read, and the run is driven only by the current properties and
        /// the cancellation token.
        /// </summary>
        private void HandleActivation((bool IsActivated, bool IsPaused) state)
        {
            RunActivation(cancellationTokenSource.Token);
        }

        private void LogDeactivationRequest()
        {
            Log.Debug(() => $@"Job de-activation requested...");
        }

        private sealed record ActivitySnapshot : IActivitySnapshot
        {
            public DateTime Timestamp { get; init; }
            public bool IsActive { get; init; }
            public bool IsPaused { get; init; }
        }

        public interface IActivitySnapshot
        {
            DateTime Timestamp { get; }
            bool IsActive { get; }
            bool IsPaused { get; }
        }
    }
}
