// Stand-in for the maker's PoeShared library (not served by any registry): the problem-report
// dialog's settings hand the report to the registered report handler (the loader's upload).
using System.Threading.Tasks;

namespace PoeShared.UI;

public sealed class ExceptionReportingService : IExceptionReportingService
{
    private readonly IExceptionReportHandler reportHandler;

    public ExceptionReportingService(IExceptionReportHandler reportHandler)
    {
        this.reportHandler = reportHandler;
    }

    public Task<ExceptionDialogConfig> PrepareConfig()
    {
        return Task.FromResult(new ExceptionDialogConfig { ReportHandler = reportHandler });
    }
}
