// Stand-in for the maker's PoeShared library (not served by any registry): one log entry as a
// fluent logger hands it to its sink.
using System;

namespace PoeShared.Logging;

public enum FluentLogLevel
{
    Trace,
    Debug,
    Info,
    Warn,
    Error
}

public readonly record struct LogData(FluentLogLevel LogLevel, string Message, Exception Exception, string Prefix = null, string Suffix = null)
{
    public override string ToString()
    {
        return $"{Prefix}{Message}{Suffix}";
    }
}
