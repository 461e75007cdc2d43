// Stand-in for the maker's PoeShared library (not served by any registry): each name gets its own
// event-loop scheduler on a background thread of that name, created on first request.
using System.Collections.Concurrent;
using System.Reactive.Concurrency;
using System.Threading;

namespace PoeShared.Modularity;

public sealed class SchedulerProvider : ISchedulerProvider
{
    private readonly ConcurrentDictionary<string, IScheduler> schedulers = new();

    public IScheduler GetOrAdd(string name)
    {
        return schedulers.GetOrAdd(name, x => new EventLoopScheduler(start => new Thread(start) { Name = x, IsBackground = true }));
    }
}
