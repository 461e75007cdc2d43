/*
 * Keeps the hub connection service given at construction, plus one static logger shared by every
 * instance, for the exception report handler's members to use.
 */
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PoeShared.UI;

// ReSharper disable once CheckNamespace
namespace LorraLia.Loader.Services;

internal sealed partial class CrashReportHandler : IExceptionReportHandler
{
    private readonly IHubConnectionService exceptionReportService;

    public CrashReportHandler(IHubConnectionService exceptionReportService)
    {
        this.exceptionReportService = exceptionReportService;
    }

    private static readonly IFluentLog Log = typeof(CrashReportHandler).PrepareLogger();
}
