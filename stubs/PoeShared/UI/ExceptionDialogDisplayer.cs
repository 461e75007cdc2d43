// Stand-in for the maker's PoeShared library (not served by any registry): in place of the dialog,
// writes a plain report file (title, time, machine) and hands it to the config's report handler.
using System;
using System.IO;
using System.Threading.Tasks;
using PoeShared.Logging;
using PoeShared.Scaffolding;

namespace PoeShared.UI;

public sealed class ExceptionDialogDisplayer : IExceptionDialogDisplayer
{
    private static readonly IFluentLog Log = typeof(ExceptionDialogDisplayer).PrepareLogger();

    public void ShowDialog(ExceptionDialogConfig config)
    {
        Task.Run(async () =>
        {
            var report = new FileInfo(Path.Combine(Path.GetTempPath(), $"report-{Guid.NewGuid():N}.txt"));
            await File.WriteAllTextAsync(report.FullName, $"{config.Title}\n{DateTime.UtcNow:O}\n{Environment.OSVersion}\n{Environment.Version}\n");
            var reportId = config.ReportHandler == null ? null : await config.ReportHandler.UploadReportAsync(report);
            Log.Info(() => $"Problem report {report.FullName} handed over, id: {reportId}");
        });
    }
}
