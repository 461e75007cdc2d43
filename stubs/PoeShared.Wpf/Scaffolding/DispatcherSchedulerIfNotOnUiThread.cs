// Stand-in for the maker's PoeShared library (not served by any registry): the scheduler that the
// program registers as "UISchedulerIfNotOnUIThread". Work scheduled on the dispatcher's own thread
// runs at once; work from any other thread, or due later, goes to the dispatcher's scheduler.
using System;
using System.Reactive.Concurrency;
using System.Windows.Threading;

namespace PoeShared.Scaffolding.WPF;

public sealed class DispatcherSchedulerIfNotOnUiThread : LocalScheduler
{
    private readonly Dispatcher dispatcher;
    private readonly IScheduler dispatcherScheduler;

    public DispatcherSchedulerIfNotOnUiThread(Dispatcher dispatcher, IScheduler dispatcherScheduler)
    {
        this.dispatcher = dispatcher;
        this.dispatcherScheduler = dispatcherScheduler;
    }

    public override IDisposable Schedule<TState>(TState state, TimeSpan dueTime, Func<IScheduler, TState, IDisposable> action)
    {
        return dueTime <= TimeSpan.Zero && dispatcher.CheckAccess()
            ? action(this, state)
            : dispatcherScheduler.Schedule(state, dueTime, action);
    }
}
