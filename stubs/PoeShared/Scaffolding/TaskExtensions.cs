// Stand-in for the maker's PoeShared library (not served by any registry): a sleep that a
// cancellation ends early.
using System;
using System.Threading;
using PoeShared.Logging;

namespace PoeShared.Scaffolding;

public static class TaskExtensions
{
    public static void Sleep(this CancellationToken cancellationToken, TimeSpan timeout, IFluentLog log)
    {
        if (cancellationToken.WaitHandle.WaitOne(timeout))
        {
            log.Debug(() => "Sleep cancelled");
        }
    }
}
