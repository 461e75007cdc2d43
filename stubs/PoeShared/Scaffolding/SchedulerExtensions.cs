// Stand-in for the maker's PoeShared library (not served by any registry): runs an action on a
// scheduler and signals an event once it has run, whether or not it threw.
using System;
using System.Reactive.Concurrency;
using System.Threading;

namespace PoeShared.Scaffolding;

public static class SchedulerExtensions
{
    public static IDisposable Schedule(this IScheduler scheduler, Action action, EventWaitHandle completed)
    {
        return scheduler.Schedule(() =>
        {
            try
            {
                action();
            }
            finally
            {
                completed.Set();
            }
        });
    }
}
