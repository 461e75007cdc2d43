/*
 * Turns an aura's IsActive flag into three event streams. Each time IsActive becomes true, one
 * scheduler thread publishes a WhenActivated snapshot. It then publishes WhileActive snapshots,
 * with a sleep between them, for as long as IsActive stays true, and finally publishes
 * WhenDeactivated. Anchors owns the scheduler, the subscriptions and the cancellation. Each
 * snapshot is built when it is published, so subscribers see the flags at that moment rather than
 * at activation.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using LorraLia.Shared.Services;
using log4net;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using ReactiveUI;

namespace LorraLia.UI.Core.Services;

internal sealed class AuraActivityTracker: DisposableReactiveObject, AuraOverlay
{
    /// <summary>
    /// Floor for the pause between WhileActive events, so the cycle never loops without sleeping.
    /// </summary>
    private static readonly TimeSpan MinTimeout = TimeSpan.FromMilliseconds(10);

    private readonly CancellationTokenSource triggerCts = new();
    private readonly IClock clock;
    /// <summary>
    /// Receives every IsPaused value, starting with the current one; replaying them lets the
    /// no-cycle branch of PingTrigger see a value set before it began waiting.
    /// </summary>
    private readonly ReplaySubject<bool> whilePaused = new();

    private readonly ISubject<IActivityState> whenActivated = new Subject<IActivityState>();
    private readonly ISubject<IActivityState> whenDeactivated = new Subject<IActivityState>();
    private readonly ISubject<IActivityState> whileActive = new Subject<IActivityState>();
    private readonly SerialDisposable whileActiveCts = new();
    private bool isActive;
    private bool isPaused;
    private TimeSpan whileActivePeriod;
    private string name;
    private IFluentLog Log { get; }

    public AuraActivityTracker(IClock clock)
    {
        this.clock = clock;
        Log = typeof(AuraActivityTracker).PrepareLogger();
        whileActiveCts.AddTo(Anchors);
        // A running ping cycle ends when the tracker goes away.
        Disposable.Create(() => isActive = false).AddTo(Anchors);
        // On disposal, cancels the token that PingTrigger passes to its sleeps.
        Disposable.Create(triggerCts.Cancel).AddTo(Anchors);
        Disposable.Create(LogShutdown).AddTo(Anchors);
        // Each activation runs one ping cycle on the tracker's own thread, from WhenActivated to
        // WhenDeactivated; the next activation waits until that cycle has ended.
        var scheduler = new EventLoopScheduler().AddTo(Anchors);
        // Only values of true pass the filter; the paired IsPaused value is captured, but
        // OnStateChanged ignores it.
        this.WhenAnyValue(x => x.IsActive)
            .Where(x => x)
            .Select(x => (x, IsPaused))
            .ObserveOn(scheduler)
            .Subscribe(OnStateChanged)
            .AddTo(Anchors);
        this.WhenAnyValue(x => x.IsPaused).Subscribe(whilePaused).AddTo(Anchors);
    }

    public bool IsActive
    {
        get => isActive;
        // Writing true when the flag is already true raises no change, so no new cycle is queued.
        set => RaiseAndSetIfChanged(ref isActive, value);
    }

    public bool IsPaused
    {
        get => isPaused;
        set
        {
            // Writing the same value returns without notification, so whilePaused receives only
            // real changes.
            if (isPaused == value)
            {
                return;
            }

            isPaused = value;
            RaisePropertyChanged();
        }
    }

    public TimeSpan WhileActivePeriod => whileActivePeriod;

    public string Name
    {
        get => name;
        set => RaiseAndSetIfChanged(ref name, value);
    }

    public IObservable<IActivityState> WhenActivated => whenActivated;

    public IObservable<IActivityState> WhileActive => whileActive;

    public IObservable<IActivityState> WhenDeactivated => whenDeactivated;

    private void PingTrigger(CancellationToken token)
    {
        try
        {
            Log.Debug(() => "Sending WhenActivated event");
            whenActivated.OnNext(GetStateReport());
            Log.Debug(() => "Proceeding to WhileActive");
            
            var minTimeout = MinTimeout;
            // Example: a period of zero or 5 ms gives 10 ms, while 250 ms stays 250 ms.
            var updateTimeout =
                whileActivePeriod > minTimeout
                    ? whileActivePeriod
                    : minTimeout;
            
            // TimeSpan.MaxValue means no periodic pings; the thread instead blocks until pausing
            // is released.
            if (updateTimeout != TimeSpan.MaxValue)
            {
                Log.Debug(() => "Starting sync cycle");
                while (IsActive)
                {
                    Log.Debug(() => "Sending WhileActive event");
                    whileActive.OnNext(GetStateReport());
                    Log.Debug(() => "WhileActive event sent");
                    // Checked again after publishing because a subscriber may have cleared
                    // IsActive, which avoids one needless sleep before WhenDeactivated.
                    if (!IsActive)
                    {
                        break;
                    }

                    Log.Debug(() => "Sleeping until the next cycle");
                    token.Sleep(updateTimeout, Log);
                }

                Log.Debug(() => "Aborted sync cycle (IsActive -> false)");
            }
            else
            {
                Log.Debug(() => "Max timeout, skipping sync cycle");
                const bool pause = false;
                // Blocks the scheduler thread until whilePaused yields false, so later activations
                // queue behind this wait.
                whilePaused
                    .Do(x => Log.Debug(() => $"Received pause event: {x}"))
                    .Where(x => x == pause)
                    .Take(1)
                    .Wait();
                Log.Debug(() => "Pause released");
            }

            Log.Debug(() => "Sending WhenDeactivated event");
            whenDeactivated.OnNext(GetStateReport());
            Log.Debug(() => "Trigger ping completed");
        }
        catch (Exception e)
        {
            // An exception, including one thrown by a subscriber, skips the rest of that cycle's
            // events; because it is caught here, the subscription stays alive for the next
            // activation.
            Log.Warn("Failed to process update", e);
        }
    }

    private IActivityState GetStateReport()
    {
        // A new record on each call, so snapshots already held by subscribers do not change with
        // later state.
        return new ActivitySnapshot
        {
            Timestamp = clock.Now,
            IsActive = IsActive,
            IsPaused = IsPaused
        };
    }

    private void OnStateChanged((bool, bool) state)
    {
        // The tuple is unused, and every activation runs the full cycle with the shared token.
        PingTrigger(triggerCts.Token);
    }

    private void LogShutdown()
    {
        Log.Debug(() => "Shutting down trigger processing");
    }

    private sealed record ActivitySnapshot : IActivityState
    {
        public DateTime Timestamp { get; init; }
    
        public bool IsActive { get; init; }
    
        public bool IsPaused { get; init; }
    }

    /// <summary>
    /// Shape of each snapshot published on the three streams.
    /// </summary>
    public interface IActivityState
    {
        DateTime Timestamp { get; }

        bool IsActive { get; }

        bool IsPaused { get; }
    }
}
