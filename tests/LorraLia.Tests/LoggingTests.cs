using System;
using System.Linq;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using Xunit;

namespace LorraLia.Tests;

public class LoggingTests
{
    [Fact]
    public void PreparedLoggerWritesThroughLog4NetLoggerIntoAppender()
    {
        var appender = new MemoryAppender();
        BasicConfigurator.Configure(LogManager.GetRepository(typeof(IFluentLog).Assembly), appender);
        var log = typeof(LoggingTests).PrepareLogger().WithSuffix("aura 1");
        var failure = new InvalidOperationException("boom");

        log.Debug(() => "evaluated");
        log.Warn("failed", failure);

        var events = appender.GetEvents().Where(x => x.LoggerName == typeof(LoggingTests).FullName).ToArray();
        Assert.Equal(new[] { Level.Debug, Level.Warn }, events.Select(x => x.Level));
        Assert.Equal("failed [aura 1]", events[1].RenderedMessage);
        Assert.Same(failure, events[1].ExceptionObject);
    }
}
