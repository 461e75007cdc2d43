// Stand-in for the maker's PoeShared library (not served by any registry): logs the time taken by
// the steps of an operation, and its total when disposed.
using System;
using System.Diagnostics;
using PoeShared.Logging;

namespace PoeShared.Scaffolding;

public sealed class BenchmarkTimer : IDisposable
{
    private readonly Stopwatch stopwatch = Stopwatch.StartNew();
    private readonly IFluentLog log;

    public BenchmarkTimer(string name, IFluentLog log, string propertyName = null)
    {
        // Without a log of its own the timer writes to its own logger.
        this.log = (log ?? typeof(BenchmarkTimer).PrepareLogger()).WithSuffix(propertyName == null ? name : $"{name} {propertyName}");
    }

    public void Step(string message)
    {
        log.Debug(() => $"[{stopwatch.ElapsedMilliseconds}ms] {message}");
    }

    public void Step(Func<string> messageSupplier)
    {
        log.Debug(() => $"[{stopwatch.ElapsedMilliseconds}ms] {messageSupplier()}");
    }

    public void Dispose()
    {
        log.Debug(() => $"Completed in {stopwatch.ElapsedMilliseconds}ms");
    }
}
