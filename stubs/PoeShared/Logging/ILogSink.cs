// Stand-in for the maker's PoeShared library (not served by any registry): the sink that a
// fluent logger writes its entries to. PoeShared's Log4NetLogger and DelegateLogger implement it.
namespace PoeShared.Logging;

internal interface ILogSink
{
    bool IsDebugEnabled { get; }

    bool IsInfoEnabled { get; }

    bool IsWarnEnabled { get; }

    bool IsErrorEnabled { get; }

    void Emit(LogData logData);
}
