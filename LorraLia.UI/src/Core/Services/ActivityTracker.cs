/*
 * Runs one activation cycle on the calling thread. It first publishes an activation event. It then
 * either emits pulse events at a fixed period while the tracker reports active, or, when the
 * period is TimeSpan.MaxValue, blocks on the isActive stream until it yields false. Finally it
 * publishes a deactivation event. Each event is an immutable snapshot of the clock time and the
 * active and paused flags.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Core.Services;

internal sealed partial class ActivityTracker : DisposableReactiveObject, AuraActivationSource
{
    /// <summary>
    /// Lower bound for the pulse period, so a zero or tiny WhileActivePeriod cannot make the pulse
    /// loop spin.
    /// </summary>
    private static readonly TimeSpan PulseInterval = TimeSpan.FromMilliseconds(10);
    
    private readonly CancellationTokenSource disposeCancellationSource;
    private readonly IClock clock;
    private readonly ReplaySubject<bool> isActive;
    private readonly ISubject<IActivityState> whenActivated;
    private readonly ISubject<IActivityState> whenDeactivatedSubject;
    private readonly ISubject<IActivityState> whileActive;
    
    private readonly SerialDisposable serialDisposable;
    private readonly IFluentLog Log;

    private bool isActiveState;
    private bool isPausedState;
    private TimeSpan whileActivePeriodState;
    private string nameState;

    public bool IsActive => isActiveState;

    public bool IsPaused
    {
        get => isPausedState;
        set
        {
            // Unchanged values are ignored, so PropertyChanged fires only on a real change.
            if (isPausedState == value)
            {
                return;
            }

            isPausedState = value;
            RaisePropertyChanged();
        }
    }

    public TimeSpan WhileActivePeriod => whileActivePeriodState;

    public string Name => nameState;

    public IObservable<IActivityState> WhenActivated => whenActivated;

    public IObservable<IActivityState> WhileActive => whileActive;

    public IObservable<IActivityState> WhenDeactivated => whenDeactivatedSubject;

    /// <summary>
    /// Blocks the caller for the whole active span. Any exception is logged as a warning and ends
    /// the cycle, and WhenDeactivated is then not sent.
    /// </summary>
    private void ProcessIsActive(CancellationToken token)
    {
        try
        {
            Log.Debug(() => "Starting loop");
            whenActivated.OnNext(CreateEvent());
            
            Log.Debug(() => "Started loop");
            // Clamps to PulseInterval: 3 ms becomes 10 ms and 50 ms stays 50 ms. TimeSpan.MaxValue
            // stays MaxValue and selects the waiting branch below.
            var period = WhileActivePeriod > PulseInterval
                ? WhileActivePeriod
                : PulseInterval;
            if (period != TimeSpan.MaxValue)
            {
                Log.Debug(() => "Entering Pulse loop");
                while (IsActive)
                {
                    Log.Debug(() => "IsActive, sending PULSE");
                    whileActive.OnNext(CreateEvent());
                    Log.Debug(() => "Sent PULSE");
                    // Checked again after the pulse, so a deactivation seen during OnNext ends the
                    // loop without one more sleep.
                    if (!IsActive)
                    {
                        break;
                    }
                    
                    Log.Debug(() => "Tick");
                    token.Sleep(period, Log);
                }
                Log.Debug(() => "Not IsActive, finishing");
            }
            else
            {
                Log.Debug(() => "WhileActive.OnNext waiting for IsActive becoming false");
                // Completes on the first false. Values already buffered in the ReplaySubject are
                // replayed first, so a buffered false ends the wait at once.
                isActive.Do(OnIsActiveChanged).Where(x => !x).Take(1).Wait();
                Log.Debug(() => "WhileActive.OnNext FINISHED");
            }

            Log.Debug(() => "Sending WhenDeactivated, reason: INTERNAL");
            whenDeactivatedSubject.OnNext(CreateEvent());
            Log.Debug(() => "Stopped loop");
        }
        catch (Exception e)
        {
            Log.Warn("Error in loop thread", e);
        }
    }

    /// <summary>
    /// The snapshot is taken at call time, so later state changes do not alter an event already
    /// emitted.
    /// </summary>
    private IActivityState CreateEvent() => new ActivityState
    {
        Timestamp = clock.Now,
        IsActive = IsActive,
        IsPaused = IsPaused,
    };

    public override string ToString()
    {
        // Produces for example "TimerView Main, Active: True", or "TimerView, Active: False" when
        // Name is null or empty.
        return $"TimerView{(string.IsNullOrEmpty(Name) ? string.Empty : " " + Name)}, Active: {IsActive}";
    }

    private void IsActiveOrIsPausedChanged((bool isActive, bool isPaused) pair)
    {
        // Runs a full cycle synchronously with the dispose token; the tuple values are not read
        // here.
        ProcessIsActive(disposeCancellationSource.Token);
    }
    private void DisposeObject()
    {
        Log.Debug(() => "Disposing");
    }

    private sealed record ActivityState : IActivityState
    {
        public DateTime Timestamp { get; init; }

        public bool IsActive { get; init; }

        public bool IsPaused { get; init; }
    }

    public interface IActivityState
    {
        DateTime Timestamp { get; }

        bool IsActive { get; }

        bool IsPaused { get; }
    }
}
