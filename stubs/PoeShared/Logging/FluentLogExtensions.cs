// Stand-in for the maker's PoeShared library (not served by any registry): an Info message that is
// written only while debug logging is on.
using System;

namespace PoeShared.Logging;

public static class FluentLogExtensions
{
    public static void InfoIfDebug(this IFluentLog log, Func<string> messageSupplier)
    {
        if (log.IsDebugEnabled)
        {
            log.Info(messageSupplier);
        }
    }
}
