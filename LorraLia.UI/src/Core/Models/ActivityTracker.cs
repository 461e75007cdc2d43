/*
 * Tracks whether a named controller is active or paused and turns that into three observable
 * streams of timestamped state snapshots. WhileActiveRun blocks its calling thread and emits
 * WhenActivated once. It then either repeats WhileActive at a fixed period while the active flag
 * stays set, or, with an infinite period, waits for false on the isActive replay subject. Finally
 * it emits WhenDeactivated. Each emission carries a new snapshot of the clock time and the current
 * flags.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using DynamicData;
using DynamicData.Binding;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Core.Models;

internal sealed class ActivityTracker : DisposableReactiveObject, IAuraViewModel2
{
    private static readonly IFluentLog Log = typeof(ActivityTracker).PrepareLogger();

    /// <summary>
    /// Used for polling
    /// </summary>
    private static readonly TimeSpan MinimumUpdateInterval = TimeSpan.FromMilliseconds(16);
    
    private readonly IClock clock;
    private readonly ISubject<IActivityState> whenActivated = new Subject<IActivityState>();
    private readonly ISubject<IActivityState> whenDeactivated = new Subject<IActivityState>();
    private readonly ISubject<IActivityState> whileActive = new Subject<IActivityState>();
    private readonly SerialDisposable whileActiveDisposable = new();
    private readonly CancellationTokenSource whileActiveToken = new();
    /// <summary>
    /// Replays every value it has received, so a false pushed before the wait subscribes still ends
    /// the wait at once.
    /// </summary>
    private readonly ReplaySubject<bool> isActive = new();
    
    /// <summary>
    /// TimeSpan.MaxValue turns off polling and switches WhileActiveRun to waiting on the isActive
    /// subject.
    /// </summary>
    private TimeSpan whileActivePeriod;

    private bool isActiveField;
    private bool isPausedField;
    private string nameField;

    /// <summary>
    /// Exceptions from subscribers are caught and logged as warnings; a throw before the end means
    /// WhenDeactivated is not raised for that run.
    /// </summary>
    private void WhileActiveRun()
    {
        try
        {
            Log.Debug(() => $"[{this}] Raising WhenActivated...");
            whenActivated.OnNext(GetState());
            
            Log.Debug(() => $"[{this}] WhenActivated was raised");

            // Clamp example: 100 ms stays 100 ms, 10 ms becomes 16 ms, and MaxValue stays MaxValue
            // and takes the waiting branch.
            var actualPeriod = whileActivePeriod > MinimumUpdateInterval ? whileActivePeriod : MinimumUpdateInterval;
            if (actualPeriod != TimeSpan.MaxValue)
            {
                Log.Debug(() => $"[{this}] Triggering WhileActive flow loop with `{actualPeriod}` interval");

                // The field is read directly, so a change made through the IsActive setter on
                // another thread ends the loop at its next check.
                while (isActiveField)
                {
                    Log.Debug(() => $"[{this}] Raising WhileActive...");
                    whileActive.OnNext(GetState());
                    Log.Debug(() => $"[{this}] WhileActive raised");

                    // Re-checked after the emission so a subscriber that clears IsActive while
                    // handling WhileActive skips the sleep.
                    if (!isActiveField)
                    {
                        break;
                    }

                    Log.Debug(() => $"[{this}] Sleeping for {actualPeriod}");
                    
                    // Deactivation is noticed only after the sleep ends, so ending can lag by up
                    // to one period.
                    Thread.Sleep(actualPeriod);
                }

                Log.Debug(() => $"[{this}] WhileActive flow loop was stopped");
            }
            else
            {
                Log.Debug(() => $"[{this}] Waiting for while active source...");
                // Blocks until the first false arrives and logs every value seen on the way.
                isActive
                    .Do(x => Log.Debug($"[{this}] Controller became `{x}`"))
                    .Where(x => x == false)
                    .Take(1)
                    .Wait();
                Log.Debug(() => $"[{this}] Controller was deactivated");
            }

            Log.Debug(() => $"[{this}] Raising WhenDeactivated flow");
            // Reached after the polling loop stops or the wait ends, with a snapshot showing the
            // deactivated state.
            whenDeactivated.OnNext(GetState());
            Log.Debug(() => $"[{this}] WhenDeactivated flow was run");
        }
        catch (Exception e)
        {
            Log.Warn(() => $"[{this}] Unhandled exception in controller", e);
        }
    }

    private void ProcessPausedMixed((bool, bool) tuple)
    {
        Log.Debug($"[{this}] Processing IsActive:IsPaused --> {tuple}");
    }

    public bool IsActive
    {
        get => isActiveField;
        // Raises a change notification only when the value actually differs.
        set => RaiseAndSetIfChanged(ref isActiveField, value);
    }

    public bool IsPaused
    {
        get => isPausedField;
        set => RaiseAndSetIfChanged(ref isPausedField, value);
    }

    public TimeSpan WhileActivePeriod
    {
        get => whileActivePeriod;
        set => RaiseAndSetIfChanged(ref whileActivePeriod, value);
    }

    public string Name
    {
        get => nameField;
        set => RaiseAndSetIfChanged(ref nameField, value);
    }

    public IObservable<IActivityState> WhenActivated => whenActivated;

    public IObservable<IActivityState> WhileActive => whileActive;

    public IObservable<IActivityState> WhenDeactivated => whenDeactivated;

    /// <summary>
    /// Copies the flags at call time, so subscribers see the state at the moment of emission, not
    /// later changes.
    /// </summary>
    private IActivityState GetState()
    {
        return new StateSnapshot
        {
            Timestamp = clock.Now,
            IsActive = isActiveField,
            IsPaused = isPausedField
        };
    }
    
    /// <summary>
    /// Being a record, two snapshots with equal time and flags compare equal.
    /// </summary>
    private sealed record StateSnapshot : IActivityState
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

    /// <summary>
    /// Returns at once unless given a CancellationToken; otherwise it spins until cancellation is
    /// requested, and the resulting throw is logged as a cancellation.
    /// </summary>
    private void WhileActiveLoop(object? state)
    {
        try
        {
            if (state is not CancellationToken ct)
            {
                return;
            }
            
            do
            {
            } while (!ct.IsCancellationRequested);
            ct.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException)
        {
            Log.Debug("Operation was cancelled");
        }
        catch (Exception ex)
        {
            Log.Error("Unhandled exception", ex);
        }
        finally
        {
            Log.Debug("Exiting loop");
        }
    }

    public override string ToString()
    {
        // Example: Name "A" and active gives "Controller(Name=A)[IsActive: True]"; a null or empty
        // name drops the parenthesised part.
        return $"Controller{(string.IsNullOrEmpty(Name) ? string.Empty : $"(Name={Name})")}[IsActive: {isActiveField}]";
    }
}
