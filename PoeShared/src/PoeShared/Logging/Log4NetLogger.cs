/*
 * Adapts a log4net ILog to ILogSink. The level checks read straight through to log4net, and Emit
 * picks the log4net method that matches the entry's level. Error, Warn and Info map directly, and
 * any other level falls to Debug. The entry is written as its ToString text, and an attached
 * exception goes through Demystify first.
 */
using System;
using log4net;

namespace PoeShared.Logging;

internal sealed class Log4NetLogger : ILogSink
{
    private readonly ILog log;

    public Log4NetLogger(ILog log)
    {
        this.log = log;
    }

    public bool IsDebugEnabled => log.IsDebugEnabled;

    public bool IsInfoEnabled => log.IsInfoEnabled;

    public bool IsWarnEnabled => log.IsWarnEnabled;

    public bool IsErrorEnabled => log.IsErrorEnabled;

    public void Emit(LogData logData)
    {
        switch (logData.LogLevel)
        {
            case FluentLogLevel.Error:
                WriteLog(logData, log.Error, log.Error);
                break;
            case FluentLogLevel.Warn:
                WriteLog(logData, log.Warn, log.Warn);
                break;
            case FluentLogLevel.Info:
                WriteLog(logData, log.Info, log.Info);
                break;
            default:
                WriteLog(logData, log.Debug, log.Debug);
                break;
        }
    }

    /// <summary>
    /// Builds a thread label by swapping two specific thread names for replacement strings and
    /// keeping any other name, null included. It then adds a separator and the managed thread id.
    /// </summary>
    private static string FormatThreadName()
    {
        string threadName = System.Threading.Thread.CurrentThread.Name;
        string displayName = threadName == StringLookup.GetString(2721)
            ? StringLookup.GetString(2807)
            : threadName == StringLookup.GetString(2696)
                ? StringLookup.GetString(2796)
                : System.Threading.Thread.CurrentThread.Name;
        return $"{displayName}{StringLookup.GetString(2793)}{System.Environment.CurrentManagedThreadId}";
    }

    private static void WriteLog(LogData logData, Action<object> write, Action<object, Exception> writeWithException)
    {
        string message = logData.ToString();
        if (logData.Exception == null)
        {
            write(message);
        }
        else
        {
            // Demystify rewrites the exception's stack trace into a more readable form before
            // log4net formats it.
            writeWithException(message, logData.Exception.Demystify());
        }
    }
}
