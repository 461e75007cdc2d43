/*
 * Starts the app's clone ("phantom") mode once its preconditions are met. The checks and waits run
 * in a fixed order: the instance must be a clone, the application must report loaded, and a loader
 * API must expose a non-null active license. After a fixed ten-second pause it loads every plugin
 * assembly found under the app's base directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Threading.Tasks;
using LorraLia.Loader.Shared;
using LorraLia.Loader.Shared.Api;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Services;
using ReactiveUI;
using Standard.Licensing;

namespace LorraLia.UI.Phantom;

internal sealed class PhantomLicenseMonitor : DisposableReactiveObjectWithLogger, IPhantomLauncher {
    private readonly IFactory<ILoaderApi> licenseProviderFactory;
    private readonly IPhantomCloneService cloneInfoProvider;
    private readonly IApplicationAccessor applicationAccessor;

    public PhantomLicenseMonitor(IFactory<ILoaderApi> licenseProviderFactory, IPhantomCloneService cloneInfoProvider, IApplicationAccessor applicationAccessor) {
        this.licenseProviderFactory = licenseProviderFactory;
        this.cloneInfoProvider = cloneInfoProvider;
        this.applicationAccessor = applicationAccessor;
    }

    public async Task StartPhantomAsync() {
        Log.Debug(() => "App is starting in Phantom mode");
        // Anything other than a clone instance fails fast here, before any waiting starts.
        if (!cloneInfoProvider.IsClone) {
            throw new InvalidOperationException($"{nameof(PhantomLicenseMonitor)} cannot start because IAppArguments is not configured as Clone");
        }
        Log.Debug(() => "Phantom Starting, waiting till App is loaded");
        // TimeSpan.MaxValue means this wait has no practical timeout, so the method can stay
        // pending forever if the app never loads.
        await applicationAccessor.WaitForValueAsync(x => x.IsLoaded, x => x, TimeSpan.MaxValue);
        Log.Debug(() => "Phantom Starting, App is loaded, waiting for License");
        // A new loader API instance is created for each start, and the method resumes at the first
        // non-null license value it reports.
        await licenseProviderFactory.Create().WhenAnyValue((ILoaderApi x) => x.ActiveLicense).Where((License x) => x != null).FirstOrDefaultAsync();
        Log.Debug(() => "License obtained, delaying phantom launch...");
        await Task.Delay(TimeSpan.FromSeconds(10.0));
        Log.Debug(() => "Loading plugins in phantom mode...");
        await LoadPluginsAsync();
    }

    /// <summary>
    /// Despite being async, nothing in this method awaits, so it runs synchronously on the caller's
    /// thread.
    /// </summary>
    private async Task LoadPluginsAsync() {
        DirectoryInfo directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        Log.Debug(() => "Loading plugins from " + directory.FullName);
        // Matches any DLL with "Plugin" in its name in the base directory and every subdirectory,
        // and the two selects pass each file through unchanged.
        FileInfo[] array = (from x in directory.GetFiles("*Plugin*.dll", SearchOption.AllDirectories)
                            select x into x
                            select x).ToArray();
        FileInfo[] array2 = array;
        foreach (var file in array2) {
            try {
                // Each match is loaded into the current domain with Assembly.LoadFrom, and its
                // name is only logged.
                AssemblyName assemblyName = Assembly.LoadFrom(file.FullName).GetName();
                Log.Debug(() => "Starting phantom for plugin " + assemblyName?.ToString());
            }
            catch (Exception ex) {
                // A file that fails to load is logged and skipped, so the remaining plugins are
                // still tried.
                Log.Warn($"Failed to select IPhantomPlugin from {file}", ex);
            }
        }
    }
}
