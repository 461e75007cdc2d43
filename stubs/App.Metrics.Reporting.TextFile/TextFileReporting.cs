// Stand-in for App.Metrics.Reporting.TextFile (not served by any registry): a metrics reporter
// that writes App.Metrics' plain-text report (App.Metrics.Formatters.Ascii) to a file, replacing
// or appending to it on every flush.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using App.Metrics.Builder;
using App.Metrics.Filters;
using App.Metrics.Formatters;
using App.Metrics.Formatters.Ascii;

namespace App.Metrics.Reporting.TextFile;

public sealed class MetricsReportingTextFileOptions
{
    public string OutputPathAndFileName { get; set; }

    public bool AppendMetricsToTextFile { get; set; }
}

public static class MetricsTextFileReporterBuilder
{
    public static IMetricsBuilder ToTextFile(this IMetricsReportingBuilder reportingBuilder, Action<MetricsReportingTextFileOptions> setupAction)
    {
        var options = new MetricsReportingTextFileOptions();
        setupAction(options);
        return reportingBuilder.Using(new TextFileMetricsReporter(options));
    }
}

internal sealed class TextFileMetricsReporter : IReportMetrics
{
    private readonly MetricsReportingTextFileOptions options;

    public TextFileMetricsReporter(MetricsReportingTextFileOptions options)
    {
        this.options = options;
    }

    public IFilterMetrics Filter { get; set; }

    public TimeSpan FlushInterval { get; set; } = TimeSpan.FromSeconds(10);

    public IMetricsOutputFormatter Formatter { get; set; } = new MetricsTextOutputFormatter();

    public async Task<bool> FlushAsync(MetricsDataValueSource metricsData, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(options.OutputPathAndFileName)));
        await using var stream = new FileStream(options.OutputPathAndFileName, options.AppendMetricsToTextFile ? FileMode.Append : FileMode.Create);
        await Formatter.WriteAsync(stream, metricsData, cancellationToken);
        return true;
    }
}
