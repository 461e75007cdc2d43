/*
 * Collects the extra items for an exception report. Prepare starts an empty list, has
 * PrepareUserSession add entries based on the given working directory, and returns the list.
 */
using JetBrains.Annotations;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PoeShared.UI;

namespace LorraLia.Loader.Services;

internal sealed partial class ExceptionReportProvider : IExceptionReportItemProvider
{
    private static readonly IFluentLog Log = typeof(ExceptionReportProvider).PrepareLogger();
    private static readonly TimeSpan OperationTimeout = TimeSpan.FromSeconds(10);

    public IEnumerable<ExceptionReportItem> Prepare(DirectoryInfo workingDirectory)
    {
        var result = new List<ExceptionReportItem>();
        PrepareUserSession(workingDirectory, result);
        return result;
    }
}
