/*
 * Sets up the Prism application on a Unity container supplied by the caller instead of one the
 * base bootstrapper would build. It wraps the base module catalog in a LockedModuleCatalog and
 * adds three modules to it. MainModule declares the other two as dependencies, so Prism
 * initializes the updater and loader modules first. Once the container is in place, the shell is
 * resolved from it as the main window, with transparency enabled.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Runtime.Versioning;
using System.Windows;
using LorraLia.Loader.Prism;
using LorraLia.UI.Prism.Modularity;
using Prism.Modularity;
using Prism.Unity;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PoeShared.Squirrel.Prism;
using Unity;

namespace LorraLia.UI.Prism
{
    [SupportedOSPlatform("windows")]
    internal sealed partial class AppBootstrapper : UnityBootstrapper, IDisposable
    {
        private static readonly IFluentLog Log = typeof(AppBootstrapper).PrepareLogger();
        /// <summary>
        /// Returned from CreateContainer, so anything registered on it before the bootstrapper runs
        /// is visible to Prism and to every module.
        /// </summary>
        private readonly IUnityContainer rootContainer;
        private readonly CompositeDisposable disposable = new();

        public AppBootstrapper(IUnityContainer unityContainer)
        {
            Log.Debug(() => $"Initializing {nameof(AppBootstrapper)}");
            rootContainer = unityContainer;
        }

        protected override DependencyObject CreateShell()
        {
            // The using declaration disposes the timer when the method returns, so the gauge
            // covers resolving and configuring the window.
            using var time = Log.Metrics.Measure.Gauge.Time("mainWindowMs");
            Log.Info("[UnityBootstrapper] Initializing main window...");
            var mainWindow = Container.Resolve<MainWindow.Views.MainWindow>();
            // This is set before the base bootstrapper shows the shell, since WPF rejects changing
            // AllowsTransparency once a window is shown.
            mainWindow.AllowsTransparency = true;
            return mainWindow;
        }

        protected override IUnityContainer CreateContainer()
        {
            return rootContainer;
        }

        protected override IModuleCatalog CreateModuleCatalog()
        {
            // Wrapping the base catalog means the modules added in ConfigureModuleCatalog go
            // through LockedModuleCatalog.
            return new LockedModuleCatalog(base.CreateModuleCatalog());
        }

        protected override void ConfigureModuleCatalog()
        {
            using var time = Log.Metrics.Measure.Gauge.Time("configureModuleCatalogMs");
            Log.Debug(() => $"Configure module catalog");
            ModuleCatalog.AddModule(new ModuleInfo
            {
                ModuleName = typeof(UpdaterModule).Name,
                ModuleType = typeof(UpdaterModule).AssemblyQualifiedName,
            });
            ModuleCatalog.AddModule(new ModuleInfo
            {
                ModuleName = typeof(PlusLoaderModule).Name,
                ModuleType = typeof(PlusLoaderModule).AssemblyQualifiedName,
            });
            // The DependsOn entries must equal the ModuleName values above; an unmatched name
            // makes Prism fail module loading.
            ModuleCatalog.AddModule(new ModuleInfo
            {
                ModuleName = typeof(MainModule).Name,
                ModuleType = typeof(MainModule).AssemblyQualifiedName,
                DependsOn = new Collection<string> {typeof(PlusLoaderModule).Name, typeof(UpdaterModule).Name}
            });
        }
    }
}
