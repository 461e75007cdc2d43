/*
 * Keeps one process-wide App.Metrics root that writes its metrics to a text file, and an uptime
 * gauge fed by a stopwatch. The single instance comes from a lazy static supplier. The metrics
 * root is built lazily on the first read of Metrics, so the constructor only sets up the gauge,
 * starts the stopwatch and logs. Building the root reads the app arguments to choose the output
 * path, which has an extra name part in debug mode. Reporting logs thread pool availability, runs
 * the configured reporters, and logs any failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using App.Metrics;
using App.Metrics.Gauge;
using App.Metrics.Reporting.TextFile;
using PoeShared.Modularity;
using PoeShared.Scaffolding;

namespace PoeShared.Logging;

internal sealed class ApplicationMetrics : DisposableReactiveObject
{
    private static readonly IFluentLog Log = typeof(ApplicationMetrics).PrepareLogger();
    /// <summary>
    /// The parameterless Lazy constructor creates the instance on the first read of Instance, with
    /// thread-safe publication by default.
    /// </summary>
    private static readonly Lazy<ApplicationMetrics> InstanceSupplier = new Lazy<ApplicationMetrics>();
    private readonly Lazy<IMetricsRoot> metricsSupplier;

    private readonly GaugeOptions uptimeGaugeOptions;

    private PoeShared.Modularity.IAppArguments appArguments;

    private readonly Stopwatch uptimeStopwatch;

    public ApplicationMetrics()
    {
        uptimeGaugeOptions = new GaugeOptions
        {
            Name = StringLookup.GetString(2764),
            MeasurementUnit = App.Metrics.Unit.Custom(StringLookup.GetString(2617))
        };
        // The stopwatch starts in the constructor, so the gauge measures time since this instance
        // was created, not since the process started.
        uptimeStopwatch = Stopwatch.StartNew();
        Log.Debug(StringLookup.GetString(2612));
        // The root is built on the first read of Metrics, and CreateMetricsRoot reads the
        // appArguments field at that moment, not here.
        metricsSupplier = new Lazy<IMetricsRoot>(CreateMetricsRoot);
    }

    public static ApplicationMetrics Instance => InstanceSupplier.Value;

    public IMetricsRoot Metrics => metricsSupplier.Value;

    private static IMetricsRoot CreateMetrics(PoeShared.Modularity.IAppArguments appArguments)
    {
        if (appArguments == null)
        {
            // The root is built through Lazy, so this exception appears at the first read of
            // Metrics, not at construction.
            throw new ArgumentNullException(StringLookup.GetString(2563));
        }

        Log.Info(StringLookup.GetString(2653));
        // The path is the app data directory, then a subfolder, then the file name. The middle
        // part of the name is added only in debug mode; otherwise the null adds nothing to the
        // string.
        string outputPathAndFileName = Path.Combine(appArguments.AppDataDirectory, StringLookup.GetString(2629), StringLookup.GetString(2626) + (appArguments.IsDebugMode ? StringLookup.GetString(3514) : null) + StringLookup.GetString(3500));
        Log.Info(StringLookup.GetString(3497) + outputPathAndFileName);
        IMetricsConfigurationBuilder configuration = new MetricsBuilder().Configuration;
        Action<MetricsOptions> action = delegate (MetricsOptions options)
        {
            options.Enabled = true;
            options.ReportingEnabled = true;
        };
        return configuration.Configure(action).Report.ToTextFile(delegate (MetricsReportingTextFileOptions options)
        {
            options.OutputPathAndFileName = outputPathAndFileName;
            // Each report overwrites the file, so it holds only the latest snapshot.
            options.AppendMetricsToTextFile = false;
        }).Build();
    }

    private IMetricsRoot CreateMetricsRoot()
    {
        return CreateMetrics(appArguments);
    }

    private void RecordElapsedTime()
    {
        // Sets the gauge to whole elapsed milliseconds, which builds the metrics root first if it
        // has not been built yet.
        Metrics.Measure.Gauge.SetValue(uptimeGaugeOptions, uptimeStopwatch.ElapsedMilliseconds);
    }

    /// <summary>
    /// Because this is async void, exceptions cannot reach the caller, so the catch below is the
    /// only place they are handled.
    /// </summary>
    private async void ReportAll(long timestamp)
    {
        try
        {
            System.Threading.ThreadPool.GetAvailableThreads(out var availableWorkerThreads, out var availableCompletionPortThreads);
            // Passed as a lambda so the message is built only when the logger calls it.
            Log.Debug(() => new System.Text.StringBuilder(StringLookup.GetString(3588)).Append(StringLookup.GetString(3527)).Append(StringLookup.GetString(3556)).Append(StringLookup.GetString(3555)).Append(timestamp).Append(StringLookup.GetString(3553)).Append(availableWorkerThreads).Append(StringLookup.GetString(3550)).Append(availableCompletionPortThreads).Append(StringLookup.GetString(3122)).ToString());
            // RunAllAsync gives one task per reporter, and awaiting them together lets the catch
            // see a failure from any of them.
            await System.Threading.Tasks.Task.WhenAll(Metrics.ReportRunner.RunAllAsync(default(CancellationToken)));
        }
        catch (Exception ex)
        {
            Log.Warn($"{StringLookup.GetString(3561)}{timestamp}", ex);
        }
    }
}
