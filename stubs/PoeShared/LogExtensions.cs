// Stand-in for the maker's PoeShared library (not served by any registry): handles an exception
// caught on a UI thread that nothing else observes, by logging it as an error.
using System;
using PoeShared.Logging;

namespace PoeShared;

public static class LogExtensions
{
    public static void HandleUiException(this IFluentLog log, Exception exception)
    {
        log.Error("Unhandled exception on a UI thread", exception);
    }

    public static void HandleException(this IFluentLog log, Exception exception)
    {
        log.Error("Unhandled exception", exception);
    }
}
