// Stand-in for the maker's PoeShared library (not served by any registry): records times, in
// milliseconds, into named gauges.
using System;
using System.Diagnostics;
using System.Reactive.Disposables;
using App.Metrics;
using App.Metrics.Gauge;

namespace PoeShared.Scaffolding;

public static class GaugeExtensions
{
    public static void SetTime(this IMeasureGaugeMetrics gauge, string name, long milliseconds)
    {
        gauge.SetValue(new GaugeOptions { Name = name, MeasurementUnit = Unit.Custom("ms") }, milliseconds);
    }

    /// <summary>Sets the gauge to the time from this call to the disposal of the returned handle.</summary>
    public static IDisposable Time(this IMeasureGaugeMetrics gauge, string name)
    {
        var stopwatch = Stopwatch.StartNew();
        return Disposable.Create(() => gauge.SetTime(name, stopwatch.ElapsedMilliseconds));
    }
}
