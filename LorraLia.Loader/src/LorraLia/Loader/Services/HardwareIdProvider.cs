/*
 * Builds one identity string for the machine from a set of hardware and system properties read
 * through Windows Management Instrumentation (WMI). Id is computed on first access through a
 * thread-safe lazy value, so every later read returns the same string. ComputeId runs six timed
 * probes in a fixed order, logs each probe's name and result, and joins the name/result pairs into
 * the identity. Four probes read WMI through QueryProperty, and two go to a HardwareQueries helper
 * that this object owns through Anchors.
 */
using System;
using System.Linq;
using PoeShared.Scaffolding;
using System.Diagnostics;

namespace LorraLia.Loader.Services;

internal sealed class HardwareIdProvider : DisposableReactiveObject, IIdentifiable
{
    public string Id
    {
        get
        {
            return lazyId.Value;
        }
    }

    private readonly HardwareQueries hardwareQueries;

    /// <summary>
    /// ExecutionAndPublication makes concurrent first readers wait, so ComputeId runs at most once.
    /// An exception it throws is cached and rethrown on every later read of Id.
    /// </summary>
    private readonly Lazy<string> lazyId;

    private static readonly PoeShared.Logging.IFluentLog Log = typeof(HardwareIdProvider).PrepareLogger();

    public HardwareIdProvider()
    {
        // AddTo(Anchors) ties the helper's disposal to the disposal of this provider.
        hardwareQueries = new HardwareQueries().AddTo(Anchors);
        lazyId = new Lazy<string>(ComputeId, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
    }

    private String ComputeId()
    {
        using (var benchmarkTimer = new BenchmarkTimer(StringResources.GetString(34563), Log, StringResources.GetString(34610)))

        {
            // The array order fixes the order of the parts in the joined Id, so reordering the
            // probes changes the identity.
            var results = new (string Name, string Result, TimeSpan Elapsed) [] {
                Measure(StringResources.GetString(34603),	() => GetProcessorId()),
                Measure(StringResources.GetString(34607),	() => GetNameRecord()),
                Measure(StringResources.GetString(34595),	() => GetSystemInfo()),
                Measure(StringResources.GetString(34776),	() => GetDeviceInfo()),
                Measure(StringResources.GetString(34772),	() => hardwareQueries.GetVendorId()),
                Measure(StringResources.GetString(34762),	() => hardwareQueries.GetProcessorSignature()),
            };
            // Writes each name/result pair as a table in the log, under the same timer that wraps
            // the whole computation.
            benchmarkTimer.Step(() => StringResources.GetString(39063) + results.Select(x => x.Name + StringResources.GetString(39059) + x.Result).DumpToTable(StringResources.GetString(39091)));
            // Only Name and Result go into the Id, never Elapsed, so timing differences never
            // change it. For example, entries (N1,R1) and (N2,R2) give N1+s+R1+j+N2+s+R2, where s
            // is the name separator and j the entry separator.
            return string.Join(StringResources.GetString(34758), results.Select(x => x.Name + StringResources.GetString(39059) + x.Result));
        }
    }

    /// <summary>
    /// If func throws, the exception propagates and no timing is returned.
    /// </summary>
    private static (string Name, T Result, TimeSpan Elapsed) Measure<T>(string name, Func<T> func) {
        var stopwatch = Stopwatch.StartNew();
        var result = func();
        return (name, result, stopwatch.Elapsed);
    }

    /// <summary>
    /// Returns the first instance whose property is non-empty, and null if there is none. An error
    /// reading one instance is logged and the next instance is tried, but a failure of the query
    /// itself in Get() is not caught.
    /// </summary>
    private static string QueryProperty(string className, string propertyName) {
        var managementClassSearcher = new System.Management.ManagementObjectSearcher(StringResources.GetString(34809) + propertyName + StringResources.GetString(34801) + className);
    foreach (System.Management.ManagementObject obj in managementClassSearcher.Get())
        {
            try
            {
                var cacheControllerPropertyValue = obj[propertyName]?.ToString();
                if (!String.IsNullOrEmpty(cacheControllerPropertyValue))
                    return cacheControllerPropertyValue;
            }
            catch (Exception ex)
            {
                Log.Error(StringResources.GetString(34792) + className + StringResources.GetString(34709) + propertyName, ex);
            }
        }
        return null;
    }

    /// <summary>
    /// Has the same contract as QueryProperty, but enumerates the class's instances directly
    /// instead of issuing a query.
    /// </summary>
    private static string QueryClassProperty(string className, string propertyName) {
        var managementClass = new System.Management.ManagementClass(className);
        foreach (var property in managementClass.GetInstances().OfType<System.Management.ManagementObject>())
        {
            try
            {
                var value = property[propertyName]?.ToString();
                if (!String.IsNullOrEmpty(value))
                    return value;
            }
            catch (Exception ex)
            {
                Log.Error(StringResources.GetString(34711) + className + StringResources.GetString(34740) + propertyName, ex);
            }
        }
        return null;
    }

    /// <summary>
    /// Either value can be null when the property is missing. ToString of the pair object forms the
    /// probe result.
    /// </summary>
    private static String GetProcessorId() => new ProcessorNamePair<string, string>(QueryProperty(StringResources.GetString(34742), StringResources.GetString(34726)), QueryProperty(StringResources.GetString(34742), StringResources.GetString(38994))).ToString();

    /// <summary>
    /// Reads six properties of the same WMI class, each with its own query, so one call runs six
    /// searches.
    /// </summary>
    private static String GetSystemInfo() => new SystemHardwareInfo<string, string, string, string, string, string>(QueryProperty(StringResources.GetString(38999), StringResources.GetString(38978)), QueryProperty(StringResources.GetString(38999), StringResources.GetString(39039)), QueryProperty(StringResources.GetString(38999), StringResources.GetString(39009)), QueryProperty(StringResources.GetString(38999), StringResources.GetString(38932)), QueryProperty(StringResources.GetString(38999), StringResources.GetString(38913)), QueryProperty(StringResources.GetString(38999), StringResources.GetString(38973))).ToString();

    private static String GetDeviceInfo() => new DeviceInfo<string, string, string, string>(QueryProperty(StringResources.GetString(38965), StringResources.GetString(38949)), QueryProperty(StringResources.GetString(38965), StringResources.GetString(39131)), QueryProperty(StringResources.GetString(38965), StringResources.GetString(39112)), QueryProperty(StringResources.GetString(38965), StringResources.GetString(39117))).ToString();

    private static String GetNameRecord() => new NameRecord<string>(QueryProperty(StringResources.GetString(39162), StringResources.GetString(39136))).ToString();
}
