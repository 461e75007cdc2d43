/*
 * Builds the Unity container of the WPF application at startup and then hands control to a
 * bootstrapper. It registers the command-line arguments, the schedulers, open-generic factories
 * and config providers, and a WinRT bridge. Then it picks how settings are stored, by whether the
 * app runs in debug mode. The bootstrapper goes into a disposable collection, so shutdown first
 * disposes it, then runs the base exit logic, and finally asks the application accessor to exit.
 */
namespace LorraLia.UI {
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public partial class App : PoeShared.UI.ApplicationBase {
        /// <summary>
        /// Owns the bootstrapper from OnStartup, so disposing this collection in OnExit ends the
        /// bootstrapper's lifetime.
        /// </summary>
        private readonly System.Reactive.Disposables.CompositeDisposable anchors = new System.Reactive.Disposables.CompositeDisposable();
        private bool isInitialized;
        /// <summary>
        /// Fills the container with what the shell and the modules resolve, then runs the
        /// bootstrapper, which shows the main window and initializes the modules.
        /// </summary>
        protected override void OnStartup(System.Windows.StartupEventArgs e) {
            base.OnStartup(e);
            PoeShared.Modularity.AppArguments appArguments = new PoeShared.Modularity.AppArguments("LorraLia", e.Args);
            PoeShared.Modularity.SchedulerProvider schedulerProvider = new PoeShared.Modularity.SchedulerProvider();
            Unity.UnityContainerExtensions.RegisterInstance<PoeShared.Modularity.IAppArguments>(base.Container, appArguments);
            Unity.UnityContainerExtensions.RegisterInstance<PoeShared.Modularity.ISchedulerProvider>(base.Container, schedulerProvider);
            System.Reactive.Concurrency.DispatcherScheduler uiScheduler = new System.Reactive.Concurrency.DispatcherScheduler(base.Dispatcher);
            // The three IScheduler registrations differ only by name, so consumers must resolve
            // IScheduler with one of these names.
            Unity.UnityContainerExtensions.RegisterInstance<System.Reactive.Concurrency.IScheduler>(base.Container, "UiScheduler", uiScheduler);
            // Wraps the same dispatcher scheduler registered just above instead of creating a
            // second one.
            Unity.UnityContainerExtensions.RegisterInstance<System.Reactive.Concurrency.IScheduler>(base.Container, "UISchedulerIfNotOnUIThread", new PoeShared.Scaffolding.WPF.DispatcherSchedulerIfNotOnUiThread(base.Dispatcher, uiScheduler));
            // Comes from the provider registered above under the key "BackgroundScheduler", so
            // both routes reach the same scheduler.
            Unity.UnityContainerExtensions.RegisterInstance<System.Reactive.Concurrency.IScheduler>(base.Container, "BackgroundScheduler", schedulerProvider.GetOrAdd("BackgroundScheduler"));
            Unity.UnityContainerExtensions.RegisterSingleton<PoeShared.Services.IApplicationAccessor, PoeShared.Services.ApplicationAccessor>(base.Container);
            Unity.UnityContainerExtensions.RegisterSingleton<PoeShared.Modularity.IPoeConfigMetadataReplacementService, PoeShared.Modularity.PoeConfigMetadataReplacementService>(base.Container);
            // Open-generic mapping: any closed IFactory<T> resolves to Factory<T>, and the
            // two-parameter form on the next line does the same.
            Unity.UnityContainerExtensions.RegisterType(base.Container, typeof(PoeShared.Prism.IFactory<>), typeof(PoeShared.Prism.Factory<>));
            Unity.UnityContainerExtensions.RegisterType(base.Container, typeof(PoeShared.Prism.IFactory<,>), typeof(PoeShared.Prism.Factory<,>));
            // Registered as a singleton per closed type, so every consumer of IConfigProvider<T>
            // for one T shares one instance.
            Unity.UnityContainerExtensions.RegisterSingleton(base.Container, typeof(PoeShared.Modularity.IConfigProvider<>), typeof(PoeShared.Modularity.GenericConfigProvider<>));
            Unity.UnityContainerExtensions.RegisterSingleton<LorraLia.WinRT.Prism.IWinRtBridge, LorraLia.WinRT.Prism.DispatcherQueueHost>(base.Container);
            Unity.ExtensionExtensions.AddNewExtension<LorraLia.UI.Prism.SchedulerProviderExtension>(base.Container);
            // Must run after the metadata replacement service is registered above, because it
            // resolves that service from the container.
            InitializeUiConfigProvider(appArguments);
            LorraLia.UI.Prism.AppBootstrapper bootstrapper = new LorraLia.UI.Prism.AppBootstrapper(base.Container);
            anchors.Add(bootstrapper);
            // Runs only after every registration is in place, so the shell and modules can resolve
            // them.
            bootstrapper.Run();
            isInitialized = true;
        }
        protected override void OnExit(System.Windows.ExitEventArgs e) {
            base.Log.Info(() => "Performing LorraLia UI app shutdown...");
            anchors.Dispose();
            base.Log.Info(() => "Performed LorraLia UI app shutdown...");
            base.OnExit(e);
            // Called last, after the bootstrapper is disposed and base.OnExit has run.
            Unity.UnityContainerExtensions.Resolve<PoeShared.Services.IApplicationAccessor>(base.Container).Exit();
        }
        private void InitializeUiConfigProvider(PoeShared.Modularity.IAppArguments appArguments) {
            base.Log.Debug("Initializing UI config file provider");
            PoeShared.Modularity.IPoeConfigMetadataReplacementService metadataReplacementService = Unity.UnityContainerExtensions.Resolve<PoeShared.Modularity.IPoeConfigMetadataReplacementService>(base.Container);
            // Maps config entries whose stored type name is this string to AuraFolderProperties
            // when they are deserialized.
            metadataReplacementService.AddMetadataReplacement(@"AuraTabsContainerConfigProvider+AuraFolderProperties, LorraLia.Data.Shared", typeof(LorraLia.Shared.AuraFolderProperties));
            // A settings file that fails to load is offered its newest backup, then a reset to defaults.
            Unity.UnityContainerExtensions.RegisterInstance<PoeShared.Modularity.IConfigProviderStrategy>(base.Container, new LorraLia.UI.Core.Services.ConfigLoadRecoveryStrategy(new PoeShared.Clock(), new PoeShared.Modularity.JsonConfigSerializer(metadataReplacementService), new PoeShared.Modularity.ConfigProviderBackupStrategy(), new PoeShared.Modularity.UseDefaultIfFailureConfigProviderStrategy()));
            // Debug mode keeps settings as separate files. Release mode uses a single file.
            if (appArguments.IsDebugMode)
            {
                Unity.UnityContainerExtensions.RegisterSingleton<PoeShared.Modularity.IConfigProvider, PoeShared.Modularity.ConfigProviderFromMultipleFiles>(base.Container);
                PoeShared.Modularity.IConfigProvider configProvider = Unity.UnityContainerExtensions.Resolve<PoeShared.Modularity.IConfigProvider>(base.Container);
                base.Log.Debug(() => $"Using config provider {configProvider}");
                base.Log.Debug("Checking for custom config file");
                // Resolved by concrete type rather than through IConfigProvider, so this
                // single-file provider is built even though the interface now maps to the
                // multi-file provider.
                PoeShared.Modularity.ConfigProviderFromFile fileConfigProvider = Unity.UnityContainerExtensions.Resolve<PoeShared.Modularity.ConfigProviderFromFile>(base.Container);
                fileConfigProvider.Reload();
                // For example, a single file holding 3 configs has all 3 moved into the multi-file
                // provider. An empty or missing file gives 0 and skips the migration.
                if (fileConfigProvider.Configs.Count > 0)
                {
                    base.Log.Debug($"Custom config file found, {fileConfigProvider.Configs.Count} config(s), performing init file to separated configs migration");
                    Unity.UnityContainerExtensions.Resolve<PoeShared.Modularity.ConfigMigrator>(base.Container).Migrate(fileConfigProvider, configProvider);
                    base.Log.Debug(() => "Init file migration completed");
                }
                else
                {
                    base.Log.Debug("Custom config file not defined, skipping init file migration");
                }
            }
            else
            {
                // In release mode no migration is attempted; the single-file provider is used
                // directly.
                Unity.UnityContainerExtensions.RegisterSingleton<PoeShared.Modularity.IConfigProvider, PoeShared.Modularity.ConfigProviderFromFile>(base.Container);
                PoeShared.Modularity.IConfigProvider configProvider = Unity.UnityContainerExtensions.Resolve<PoeShared.Modularity.IConfigProvider>(base.Container);
                base.Log.Debug(() => $"Using config provider {configProvider}");
            }
            base.Log.Debug("Finished initializing UI config file provider");
        }
    }
}
