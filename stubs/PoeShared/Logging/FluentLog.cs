// Stand-in for the maker's PoeShared library (not served by any registry): builds log entries,
// with the suffixes added by WithSuffix, and emits them to a sink when its level is enabled.
using System;
using App.Metrics;

namespace PoeShared.Logging;

internal sealed class FluentLog : IFluentLog
{
    // One in-memory metrics root for every logger; nothing reports it.
    private static readonly Lazy<IMetricsRoot> MetricsRoot = new(() => new MetricsBuilder().Build());

    private readonly ILogSink sink;
    private readonly string suffix;

    public FluentLog(ILogSink sink, string suffix = null)
    {
        this.sink = sink;
        this.suffix = suffix;
    }

    public bool IsDebugEnabled => sink.IsDebugEnabled;

    public bool IsInfoEnabled => sink.IsInfoEnabled;

    public bool IsWarnEnabled => sink.IsWarnEnabled;

    public bool IsErrorEnabled => sink.IsErrorEnabled;

    /// <summary>Trace entries go out when debug is enabled: the sink has no trace switch of its own.</summary>
    public void Trace(string message)
    {
        if (sink.IsDebugEnabled)
        {
            Emit(FluentLogLevel.Trace, message, null);
        }
    }

    public void Debug(string message)
    {
        if (sink.IsDebugEnabled)
        {
            Emit(FluentLogLevel.Debug, message, null);
        }
    }

    public void Debug(Func<string> messageSupplier)
    {
        if (sink.IsDebugEnabled)
        {
            Emit(FluentLogLevel.Debug, messageSupplier(), null);
        }
    }

    public void Info(string message)
    {
        if (sink.IsInfoEnabled)
        {
            Emit(FluentLogLevel.Info, message, null);
        }
    }

    public void Info(Func<string> messageSupplier)
    {
        if (sink.IsInfoEnabled)
        {
            Emit(FluentLogLevel.Info, messageSupplier(), null);
        }
    }

    public IMetrics Metrics => MetricsRoot.Value;

    public void Warn(Func<string> messageSupplier)
    {
        if (sink.IsWarnEnabled)
        {
            Emit(FluentLogLevel.Warn, messageSupplier(), null);
        }
    }

    public void Warn(string message, Exception exception = null)
    {
        if (sink.IsWarnEnabled)
        {
            Emit(FluentLogLevel.Warn, message, exception);
        }
    }

    public void Error(string message, Exception exception = null)
    {
        if (sink.IsErrorEnabled)
        {
            Emit(FluentLogLevel.Error, message, exception);
        }
    }

    public IFluentLog WithSuffix(object value)
    {
        return new FluentLog(sink, $"{suffix} [{value}]");
    }

    private void Emit(FluentLogLevel level, string message, Exception exception)
    {
        sink.Emit(new LogData(level, message, exception, Suffix: suffix));
    }
}
