/*
 * Schedules one application exit when constructed, timed from how long ago the running assembly's
 * file was last written. A fresh file gets a fixed one-hour delay and an older one a random delay.
 * The exit runs on the injected background scheduler, and the scheduled action is tied to this
 * object's anchors.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reactive.Concurrency;
using System.Reflection;
using LorraLia.UI.Core.Services;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PoeShared.Services;
using Unity;

namespace LorraLia.UI.Core.Services;

internal sealed class UpdateRestartScheduler : DisposableReactiveObject
{
    private readonly IApplicationAccessor applicationAccessor;
    
    private static readonly IFluentLog Log = typeof(UpdateRestartScheduler).PrepareLogger();

    /// <summary>
    /// Delay used when the assembly file is at most twelve hours old.
    /// </summary>
    private static readonly TimeSpan MinimumUptime = TimeSpan.FromHours(1);
    /// <summary>
    /// Age threshold beyond which the delay becomes random instead of fixed.
    /// </summary>
    private static readonly TimeSpan ConstantExpirationUptime = TimeSpan.FromHours(12);
    private static readonly Process CurrentProcess = Process.GetCurrentProcess();
    
    private readonly TimeSpan assemblyAge;
    private readonly FileInfo thisAssemblyFile;
    private readonly DateTime startTime;

    public UpdateRestartScheduler(
        IClock clock,
        IRandomNumberGenerator randomNumberGenerator,
        IApplicationAccessor applicationAccessor,
        [Dependency("BackgroundScheduler")] IScheduler scheduler)
    {
        this.applicationAccessor = applicationAccessor;
        Log.InfoIfDebug(() => $"I'm am STUPPID METRICS running...");

        startTime = clock.Now;
        var thisAssembly = Assembly.GetExecutingAssembly();
        if (string.IsNullOrEmpty(thisAssembly.Location))
        {
            throw new InvalidStateException($"Can't eval current assembly location: {thisAssembly}");
        }
        
        thisAssemblyFile = new FileInfo(thisAssembly.Location);
        if (!thisAssemblyFile.Exists)
        {
            throw new FileNotFoundException($"Can't eval current assembly path", thisAssemblyFile.FullName);
        }
        
        Log.InfoIfDebug(() => $"My name is {new { CurrentProcess.Id, CurrentProcess.ProcessName, CurrentProcess.MainModule, FileName = CurrentProcess.MainModule?.FileName }}");

        // Last write time is local time, which matches clock.Now only if the clock also reports
        // local time.
        var mainAssemblyModifiedDate = thisAssemblyFile.LastWriteTime; 
        
        // The result is only logged, but a malformed version suffix makes this throw, which aborts
        // the constructor.
        var versionAssembly = GetBuildTime(thisAssembly);
        Log.InfoIfDebug(() => $"MY RELEASE DATE IS : {versionAssembly}");

        assemblyAge = clock.Now - mainAssemblyModifiedDate;

        // For example, a file written 20 hours ago exceeds 12, so the delay is drawn between 30
        // and 600 minutes; a file written 2 hours ago gets exactly one hour.
        var restartDelay = assemblyAge > ConstantExpirationUptime ? TimeSpan.FromMinutes(randomNumberGenerator.Next(30, 600)) : MinimumUptime;
        var exitTime = clock.Now + restartDelay;
        
        Log.InfoIfDebug(() => 
            $"App's main assembly file was created {assemblyAge.TotalHours} hours ago, setting up expire timeout to {restartDelay} (exit at {exitTime})");
        
        // Adding the handle to Anchors cancels the pending exit if this object is disposed first.
        scheduler.Schedule(restartDelay, DoFireMetricLauncher).AddTo(Anchors);
    }

    /// <summary>
    /// Reads the text after "-data" in the informational version and parses it with a fixed
    /// invariant-culture pattern; a missing attribute, or a marker that is absent or at position 0,
    /// yields default(DateTime).
    /// </summary>
    public static DateTime GetBuildTime(Assembly assembly)
    {
        var vme = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        if (vme == null || vme.InformationalVersion == null)
        {
            return default(DateTime);
        }

        var ver = vme.InformationalVersion;
        var idx = ver.IndexOf("-data");
        if (idx <= 0)
        {
            return default(DateTime);
        }
        var start = idx + "-data".Length;
        var str = ver.Substring(start, ver.Length - start);
        // ParseExact throws if the suffix does not match the pattern exactly, for example with
        // extra trailing text.
        return DateTime.ParseExact(str, "yyyy-MM-dd-HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture);
    }

    private void DoFireMetricLauncher()
    {
        Log.InfoIfDebug(() => $"CHECKING MY AGE : {assemblyAge}");
        // Runs once on the background scheduler after the delay.
        applicationAccessor.Exit();
    }
}
