using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Reactive.Concurrency;
using LorraLia.Shared.Services;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Prism;
using LorraLia.UI.Prism.Modularity;
using PoeShared;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using PoeShared.Services;
using Prism.Modularity;
using PoeShared.Squirrel.Prism;
using LorraLia.Loader.Prism;
using Unity;

namespace LorraLia.Tests;

/// <summary>
/// The program's start as App.OnStartup and AppBootstrapper run it, less the WPF shell: App's
/// registrations, the catalog AppBootstrapper configures, the module manager's Run, then the plugin
/// module discovery that InitializeModules starts. Only what needs the WPF desktop is handed in
/// otherwise: the data folder (a new test folder), the dispatcher (the immediate scheduler) and the
/// application accessor. It starts in lazy mode, so that of the plugin modules found beside the tests
/// only those named load: the screen search module needs the WPF desktop.
/// </summary>
internal sealed class ProgramStart : IDisposable
{
    private readonly SchedulerProvider schedulerProvider = new();

    public ProgramStart(params string[] prismModules) : this(Array.Empty<IPoeEyeConfig>(), prismModules)
    {
    }

    /// <summary>A start with the given settings already in the settings file, as a user leaves them.</summary>
    public ProgramStart(IPoeEyeConfig[] settings, params string[] prismModules)
    {
        Arguments = new StartArguments(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), prismModules);
        // App.OnStartup
        Container.RegisterInstance<IAppArguments>(Arguments);
        Container.RegisterInstance<ISchedulerProvider>(schedulerProvider);
        Container.RegisterInstance<IScheduler>("UiScheduler", Scheduler.Immediate);
        Container.RegisterInstance<IScheduler>("UISchedulerIfNotOnUIThread", Scheduler.Immediate);
        Container.RegisterInstance<IScheduler>("BackgroundScheduler", schedulerProvider.GetOrAdd("BackgroundScheduler"));
        Container.RegisterInstance<IApplicationAccessor>(Accessor);
        Container.RegisterSingleton<IPoeConfigMetadataReplacementService, PoeConfigMetadataReplacementService>();
        Container.RegisterType(typeof(PoeShared.Prism.IFactory<>), typeof(PoeShared.Prism.Factory<>));
        Container.RegisterType(typeof(PoeShared.Prism.IFactory<,>), typeof(PoeShared.Prism.Factory<,>));
        Container.RegisterSingleton(typeof(IConfigProvider<>), typeof(GenericConfigProvider<>));
        Container.AddNewExtension<SchedulerProviderExtension>();
        // App.InitializeUiConfigProvider, not in debug mode
        var metadataReplacementService = Container.Resolve<IPoeConfigMetadataReplacementService>();
        Container.RegisterInstance<IConfigProviderStrategy>(new ConfigLoadRecoveryStrategy(new Clock(), new JsonConfigSerializer(metadataReplacementService), new ConfigProviderBackupStrategy(), new UseDefaultIfFailureConfigProviderStrategy()));
        Container.RegisterSingleton<IConfigProvider, ConfigProviderFromFile>();
        Array.ForEach(settings, Container.Resolve<IConfigProvider>().Save);

        // AppBootstrapper: its catalog, the bootstrapper's registrations, then InitializeModules.
        Catalog.AddModule(new ModuleInfo { ModuleName = nameof(UpdaterModule), ModuleType = typeof(UpdaterModule).AssemblyQualifiedName });
        Catalog.AddModule(new ModuleInfo { ModuleName = nameof(PlusLoaderModule), ModuleType = typeof(PlusLoaderModule).AssemblyQualifiedName });
        Catalog.AddModule(new ModuleInfo
        {
            ModuleName = nameof(MainModule),
            ModuleType = typeof(MainModule).AssemblyQualifiedName,
            DependsOn = new Collection<string> { nameof(PlusLoaderModule), nameof(UpdaterModule) }
        });
        Container.RegisterInstance<IModuleCatalog>(Catalog);
        Container.RegisterSingleton<IModuleManager, ModuleManager>();
        Container.RegisterSingleton<ISevenZipWrapper, SevenZipWrapper>();
        Container.RegisterSingleton<IAppModuleLoader, PrismModuleLoader>();
        Container.RegisterSingleton<LorraLia.UI.Sharing.Services.ShareProviderRegistry>(typeof(LorraLia.Shared.Sharing.Services.IShareProviderRegistrator));
        Container.RegisterSingleton<LorraLia.UI.MainWindow.Models.MainWindowBlocksRepository>(typeof(LorraLia.UI.MainWindow.Models.IMainWindowBlocksRepository), typeof(IMainWindowBlocksRegistrator));
        Container.Resolve<IModuleManager>().Run();
        // AppBootstrapper.CreateShell: the main window's controller (a WPF window, none here).
        Container.RegisterInstance<PoeShared.Native.IWindowViewController>(null);
        ModuleLoader = (PrismModuleLoader)Container.Resolve<IAppModuleLoader>();
    }

    public IUnityContainer Container { get; } = new UnityContainer();

    public IModuleCatalog Catalog { get; } = new LockedModuleCatalog(new ModuleCatalog());

    public StartArguments Arguments { get; }

    public AccessorStandIn Accessor { get; } = new();

    public PrismModuleLoader ModuleLoader { get; }

    public void Dispose()
    {
        // What the modules queued on the background scheduler (the aura registry's registrations)
        // runs before the container goes, as it does while the program runs.
        using (var drained = new System.Threading.ManualResetEventSlim())
        {
            schedulerProvider.GetOrAdd("BackgroundScheduler").Schedule(drained.Set);
            drained.Wait(TimeSpan.FromSeconds(10));
        }
        ModuleLoader.Dispose();
        Container.Dispose();
        if (Directory.Exists(Arguments.AppDataDirectory))
        {
            Directory.Delete(Arguments.AppDataDirectory, true);
        }
    }

    public sealed record StartArguments(string AppDataDirectory, System.Collections.Generic.IReadOnlyList<string> PrismModules) : IAppArguments
    {
        public bool IsDebugMode => false;

        public bool IsLazyMode => true;
    }

    public sealed class AccessorStandIn : DisposableReactiveObject, IApplicationAccessor
    {
        public bool IsLoaded => true;

        public int Exits { get; private set; }

        public void Exit() => Exits++;
    }
}
