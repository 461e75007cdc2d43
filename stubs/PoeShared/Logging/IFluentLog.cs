// Stand-in for the maker's PoeShared library (not served by any registry): the logger that
// every part gets from PrepareLogger.
using System;
using App.Metrics;

namespace PoeShared.Logging;

public interface IFluentLog
{
    bool IsDebugEnabled { get; }

    bool IsInfoEnabled { get; }

    bool IsWarnEnabled { get; }

    bool IsErrorEnabled { get; }

    void Trace(string message);

    void Debug(string message);

    void Debug(Func<string> messageSupplier);

    void Info(string message);

    void Info(Func<string> messageSupplier);

    void Warn(string message, Exception exception = null);

    void Warn(Func<string> messageSupplier);

    void Error(string message, Exception exception = null);

    IFluentLog WithSuffix(object suffix);

    /// <summary>The program's metrics (gauges of start-up times and the like).</summary>
    IMetrics Metrics { get; }
}
