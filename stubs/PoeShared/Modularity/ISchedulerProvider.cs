// Stand-in for the maker's PoeShared library (not served by any registry): hands out one named
// scheduler per name.
using System.Reactive.Concurrency;

namespace PoeShared.Modularity;

public interface ISchedulerProvider : IReadOnlySchedulerProvider
{
    IScheduler GetOrAdd(string name);
}
