// Stand-in for the maker's PoeShared library (not served by any registry): PrepareLogger makes a
// type's fluent logger, written through PoeShared's Log4NetLogger into log4net.
using System;
using log4net;
using PoeShared.Logging;

namespace PoeShared.Scaffolding
{
    public static class LoggingExtensions
    {
        public static IFluentLog PrepareLogger(this Type type, string name = null)
        {
            ILog log = name == null ? LogManager.GetLogger(type) : LogManager.GetLogger(type.Assembly, name);
            return new FluentLog(new Log4NetLogger(log));
        }
    }
}

namespace PoeShared.Logging
{
    internal static class ExceptionExtensions
    {
        public static Exception Demystify(this Exception exception)
        {
            return System.Diagnostics.ExceptionExtensions.Demystify(exception);
        }
    }
}
