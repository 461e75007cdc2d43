/*
 * A log sink that reports every level as enabled and passes each LogData unchanged to the delegate
 * given at construction.
 */
using System;

namespace PoeShared.Logging;

internal sealed class DelegateLogger<T> : ILogSink
{
    private readonly Action<LogData> sink;

    public DelegateLogger(Action<LogData> sink)
    {
        this.sink = sink;
    }

    public bool IsDebugEnabled => true;

    public bool IsInfoEnabled => true;

    public bool IsWarnEnabled => true;

    public bool IsErrorEnabled => true;

    public void Emit(LogData logData)
    {
        sink(logData);
    }
}
