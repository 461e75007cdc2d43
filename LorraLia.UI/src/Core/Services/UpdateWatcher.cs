/*
 * Schedules the application to exit after a delay chosen once, at construction. The delay depends
 * on how long ago the executing assembly's file was last written. Construction throws if the
 * assembly location is empty or the file does not exist. The exit is a single scheduled call to
 * the application accessor, registered with the object's anchors. GetBuildDate reads a timestamp
 * out of the informational version, and the constructor only logs it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reflection;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PoeShared.Services;
using Unity;


namespace LorraLia.UI.Core.Services;

internal sealed class UpdateWatcher : DisposableReactiveObject
{
    private static readonly IFluentLog Log = typeof(UpdateWatcher).PrepareLogger();
    private static readonly TimeSpan MinUpdateWaitingTime = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan MaxUpdateWaitingTime = TimeSpan.FromHours(24);
    private static readonly Process CurrentProcess = Process.GetCurrentProcess();

    private readonly IApplicationAccessor applicationAccessor;
    /// <summary>
    /// This is the age of the assembly file on disk, not how long the process has been running.
    /// </summary>
    private readonly TimeSpan applicationUpTime;
    private readonly FileInfo currentAssemblyFileInfo;
    private readonly DateTime startupTime;

    public UpdateWatcher(IClock clock, IRandomNumberGenerator rng, IApplicationAccessor applicationAccessor,
        [Dependency("BackgroundScheduler")]
        IScheduler backgroundScheduler)
    {
        this.applicationAccessor = applicationAccessor;
        Log.InfoIfDebug(() => $"[UpdateLifetimeManager] Initializing");
        startupTime = clock.Now;
        var currentAssembly = Assembly.GetExecutingAssembly();
        if (string.IsNullOrEmpty(currentAssembly.Location))
        {
            throw new InvalidStateException("Cannot detect current assembly's location, auto-update isn't supported");
        }

        currentAssemblyFileInfo = new FileInfo(currentAssembly.Location);
        if (!currentAssemblyFileInfo.Exists)
        {
            throw new FileNotFoundException("Current application doesn't exist", currentAssemblyFileInfo.FullName);
        }

        Log.InfoIfDebug(() => $"[UpdateLifetimeManager] Detecting executable info {(CurrentProcess.Id, CurrentProcess.ProcessName, CurrentProcess.MainModule, CurrentProcess.MainModule?.FileName)}");
        var lastWriteTime = currentAssemblyFileInfo.LastWriteTime;
        var buildDate = GetBuildDate(currentAssembly);
        Log.InfoIfDebug(
            () => $"[UpdateLifetimeManager] Build timestamp: {buildDate:O}");
        // If the file was written 30 hours ago, the age exceeds 24 hours and the delay is a random
        // number of minutes drawn from rng with bounds 30 and 600. If it was written 2 hours ago,
        // the delay is the fixed 15 minutes.
        applicationUpTime = clock.Now - lastWriteTime;
        var restartDelay = applicationUpTime > MaxUpdateWaitingTime
            ? TimeSpan.FromMinutes(rng.Next(30, 600))
            : MinUpdateWaitingTime;

        var exitTime = clock.Now + restartDelay;

        Log.InfoIfDebug(
            () => $"[UpdateLifetimeManager] Detected assembly last write time: {lastWriteTime:O}, planning shutdown at {exitTime:O} (in {restartDelay:g})");
        // Die runs once on the background scheduler after restartDelay. Adding the schedule handle
        // to Anchors ties it to this watcher's disposal.
        Scheduler.Schedule(backgroundScheduler, restartDelay, Die).AddTo(Anchors);
    }

    private void Die()
    {
        Log.InfoIfDebug(() =>
            $"[UpdateLifetimeManager] Exiting from application\nCurrent process - {CurrentProcess.Id}, {CurrentProcess.ProcessName}, {CurrentProcess.MainModule}, {CurrentProcess.MainModule?.FileName}");
        applicationAccessor.Exit();
    }

    public static DateTime GetBuildDate(Assembly assembly)
    {
        var versionAttribute = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        if (versionAttribute == null)
        {
            // default here is DateTime.MinValue, which callers get whenever no timestamp can be
            // found.
            return default;
        }

        var versionString = versionAttribute.InformationalVersion;
        if (versionString is null)
        {
            return default;
        }

        var timestampIndex = versionString.IndexOf("Sha256:");
        // A marker at index 0 is rejected along with a missing one, so a version string must have
        // a prefix before "Sha256:".
        if (timestampIndex <= 0)
        {
            return default;
        }

        var timestampStart = timestampIndex + "Sha256:".Length;
        // Everything after the marker up to the end of the string is taken. ParseExact throws
        // FormatException unless it is exactly 14 digits in year-month-day-hour-minute-second
        // order.
        var version = versionString.Substring(timestampStart, versionString.Length - timestampStart);
        return DateTime.ParseExact(version, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
    }
}
