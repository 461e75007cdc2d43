/*
 * Bootstraps the WPF application through Prism, using a Unity container supplied by the caller
 * instead of one the base class would build. The base run sequence calls these overrides. It takes
 * the container, wraps the module catalog for synchronized access, registers the updater, loader
 * and main modules, and resolves the main window as the shell. Module start order comes from
 * declared dependencies, not from the order of the AddModule calls.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.Versioning;
using System.Windows;
using LorraLia.Loader.Prism;
using LorraLia.UI.Prism.Modularity;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using Unity;
using Prism.Modularity;
using Prism.Unity;

namespace LorraLia.UI.Prism;

[SupportedOSPlatform("windows")]
internal sealed partial class MainBootstrapper : UnityBootstrapper, IDisposable
{
    private static readonly IFluentLog log = typeof(MainBootstrapper).PrepareLogger();
    private readonly IUnityContainer container;
    private readonly CompositeDisposable anchors = new CompositeDisposable();

    public MainBootstrapper(IUnityContainer container)
    {
        log.Debug(() => "Bootstrapper instance created");
        this.container = container;
    }

    protected override DependencyObject CreateShell()
    {
        using var timer = log.Metrics.Measure.Gauge.Time("CreateShell");
        log.Info("Creating shell");
        var window = Container.Resolve<MainWindow.Views.MainWindow>();
        // WPF accepts this setting only before a window is first shown, so it is set here while
        // the shell is still unshown.
        window.AllowsTransparency = true;
        return window;
    }

    protected override IUnityContainer CreateContainer()
    {
        return container;
    }

    protected override IModuleCatalog CreateModuleCatalog()
    {
        // The catalog the base class would create is kept and wrapped, so the modules added below
        // are stored through the synchronized wrapper.
        return new SynchronizedModuleCatalog(base.CreateModuleCatalog());
    }

    protected override void ConfigureModuleCatalog()
    {
        using var timer = log.Metrics.Measure.Gauge.Time("ConfigureModuleCatalog");
            
        log.Debug(() => "Configuring module catalog");
        {
            var mainModuleType = typeof(MainModule);
            var loaderModuleType = typeof(PlusLoaderModule);
            var updaterModuleType = typeof(PoeShared.Squirrel.Prism.UpdaterModule);

            base.ModuleCatalog.AddModule(new ModuleInfo
            {
                ModuleName = updaterModuleType.Name,
                ModuleType = updaterModuleType.AssemblyQualifiedName,
            });

            base.ModuleCatalog.AddModule(new ModuleInfo
            {
                ModuleName = loaderModuleType.Name,
                ModuleType = loaderModuleType.AssemblyQualifiedName,
            });

            // Listing both names in DependsOn makes Prism initialize the updater and loader
            // modules before the main one.
            base.ModuleCatalog.AddModule(new ModuleInfo
            {
                ModuleName = mainModuleType.Name,
                ModuleType = mainModuleType.AssemblyQualifiedName,
                DependsOn = new Collection<string>
                {
                    loaderModuleType.Name,
                    updaterModuleType.Name
                }
            });
        }
    }
}
