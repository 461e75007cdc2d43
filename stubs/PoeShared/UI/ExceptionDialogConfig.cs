// Stand-in for the maker's PoeShared library (not served by any registry): what the problem-report
// dialog shows, and where the report it makes is handed.
namespace PoeShared.UI;

public sealed record ExceptionDialogConfig
{
    public string Title { get; init; }

    public IExceptionReportHandler ReportHandler { get; init; }
}
