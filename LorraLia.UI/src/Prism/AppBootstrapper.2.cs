/*
 * Builds and starts the application on Prism's Unity bootstrapper, which calls these overrides in
 * a fixed order: container, catalog, shell, then modules. The container passed to the constructor
 * is used as is, and shared services are registered in it before any module runs. The updater and
 * loader modules are catalogued ahead of the main module, which depends on both. Shell start-up
 * state lives in a ShellStartupContext whose handlers time the window's Loaded and ContentRendered
 * events and close the splash. Everything that must be undone later goes into `anchors`, which
 * Dispose releases.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.Versioning;
using System.Windows;
using LorraLia.UI.MainWindow.Views;
using LorraLia.UI.Prism.Modularity;
using LorraLia.UI.SplashWindow.Services;
using LorraLia.UI.SplashWindow.Views;
using LorraLia.Shared.Services;
using LorraLia.WinRT.Prism;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Native;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Squirrel.Prism;
using PoeShared.Squirrel.Updater;
using PoeShared.UI;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Unity;
using Unity;
using ModuleInfo = Prism.Modularity.ModuleInfo;

namespace LorraLia.UI.Prism
{
    [SupportedOSPlatform("windows")]
    internal sealed partial class AppBootstrapper : UnityBootstrapper, IDisposable
    {
        private static readonly IFluentLog Log = typeof(AppBootstrapper).PrepareLogger();
        /// <summary>
        /// Supplied from outside and handed back by CreateContainer, so registrations made before
        /// the bootstrapper runs stay visible to it.
        /// </summary>
        private readonly IUnityContainer container;
        /// <summary>
        /// Holds handler removals, start-up subscriptions and the module loader; disposed only by
        /// Dispose.
        /// </summary>
        private readonly CompositeDisposable anchors = new();

        public AppBootstrapper(IUnityContainer container) : base()
        {
            Log.Debug(() => "[Eye.Appdomain] Creating LorraLiaBootstrapper");
            this.container = container;
        }

        protected override DependencyObject CreateShell()
        {
            // `using var` keeps the gauge timer running until the method returns, so the
            // measurement covers resolving the window and registering its controller.
            using var measurement = Log.Metrics.Measure.Gauge.Time("Initialized");
            {
                Log.Info(@"Creating MainWindow");

                var window = Container.Resolve<MainWindow.Views.MainWindow>();
                // WPF rejects a change to AllowsTransparency once a window has been shown, so it
                // is set here, before InitializeShell calls Show.
                window.AllowsTransparency = true;
                // Registered as an instance, so every later resolution of IWindowViewController
                // gets this controller wrapping this exact window.
                Container.RegisterInstance<IWindowViewController>(new WindowViewController(window));

                return window;
            }
        }

        protected override IUnityContainer CreateContainer()
        {
            return container;
        }

        /// <summary>
        /// PlusLoaderModule initializes before MainModule and hands the module loader its modules,
        /// the share registry its provider and the main window's slots its title-bar item, so these
        /// are registered before any module runs.
        /// </summary>
        protected override void ConfigureContainer()
        {
            base.ConfigureContainer();
            Container.RegisterSingleton<PoeShared.Services.ISevenZipWrapper, PoeShared.Services.SevenZipWrapper>();
            Container.RegisterSingleton<IAppModuleLoader, PrismModuleLoader>();
            Container.RegisterSingleton<Sharing.Services.ShareProviderRegistry>(typeof(LorraLia.Shared.Sharing.Services.IShareProviderRegistrator));
            Container.RegisterSingleton<MainWindow.Models.MainWindowBlocksRepository>(typeof(MainWindow.Models.IMainWindowBlocksRepository), typeof(IMainWindowBlocksRegistrator));
        }

        protected override IModuleCatalog CreateModuleCatalog()
        {
            // Prism's default catalog is wrapped rather than replaced.
            return new LockedModuleCatalog(base.CreateModuleCatalog());
        }

        protected override void ConfigureModuleCatalog()
        {
            using var measurement = Log.Metrics.Measure.Gauge.Time("ConfigureModuleCatalog");
            {
                Log.Debug(() => "[Eye.Appdomain] ConfigureModuleCatalog");

                // Each module is catalogued by its type name and assembly-qualified name, so Prism
                // can load the type by name; DependsOn entries must match these ModuleName values
                // exactly.
                var squirrelModuleType = typeof(UpdaterModule);
                var loaderModuleType = typeof(global::LorraLia.Loader.Prism.PlusLoaderModule);
                var mainModuleType = typeof(MainModule);

                // The updater and loader modules declare no dependencies, so Prism is free to
                // initialize them in either order.
                base.ModuleCatalog.AddModule(new ModuleInfo
                {
                    ModuleName = squirrelModuleType.Name,
                    ModuleType = squirrelModuleType.AssemblyQualifiedName
                });
                base.ModuleCatalog.AddModule(new ModuleInfo
                {
                    ModuleName = loaderModuleType.Name,
                    ModuleType = loaderModuleType.AssemblyQualifiedName
                });
                // Listing both earlier modules in DependsOn makes Prism initialize MainModule only
                // after both of them.
                base.ModuleCatalog.AddModule(new ModuleInfo
                {
                    ModuleName = mainModuleType.Name,
                    ModuleType = mainModuleType.AssemblyQualifiedName,
                    DependsOn = new Collection<string>
                        { loaderModuleType.Name, squirrelModuleType.Name }
                });
            }
        }

        /// <summary>
        /// Shows the main window; once it has rendered, closes the splash and detaches the
        /// start-up handlers.
        /// </summary>
        protected override void InitializeShell()
        {
            // The stopwatch starts here, so every gauge set by the context records milliseconds
            // elapsed since shell initialization, not since process start.
            var context = new ShellStartupContext
            {
                startupStopwatch = Stopwatch.StartNew(),
                window = (Window)Shell,
                subscriptions = new CompositeDisposable(),
                splashPresenter = Container.Resolve<SplashWindowHost>(),
                winRtBridge = Container.Resolve<IWinRtBridge>()
            };
            // Tying the subscriptions to `anchors` detaches the handlers even if the bootstrapper
            // is disposed before the window ever renders.
            context.subscriptions.AddTo(anchors);

            // Loaded fires before ContentRendered, so the pre-render time is always recorded ahead
            // of the splash closing.
            RoutedEventHandler onLoaded = (_, _) => context.RecordReadyTime();
            context.AddLoadedHandler(onLoaded);
            Disposable.Create(() => context.RemoveLoadedHandler(onLoaded)).AddTo(context.subscriptions);
            // Order matters: the splash is closed and its time recorded first, and disposing
            // `subscriptions` last removes both handlers, so this runs only once.
            EventHandler onContentRendered = (_, _) =>
            {
                context.CloseSplashAndRecordTime();
                context.RecordMetricsAndDispose();
            };
            context.AddContentRenderedHandler(onContentRendered);
            Disposable.Create(() => context.RemoveContentRenderedHandler(onContentRendered)).AddTo(context.subscriptions);

            Log.Info(@"Showing MainWindow");
            // Assigned before Show, so the application's main window is already the shell when its
            // Loaded and ContentRendered events fire.
            Application.Current.MainWindow = context.window;
            context.window.Show();
        }

        /// <summary>
        /// Initializes the catalog's modules (updater and loader, then the main module), then starts
        /// the loader that finds the plugin modules on disk, which depend on all of them.
        /// </summary>
        protected override void InitializeModules()
        {
            // Subscribed before base.InitializeModules so that completion of every catalogued
            // module, and of modules loaded later, is logged.
            var subscription = new ModuleManagerSubscription { moduleManager = Container.Resolve<IModuleManager>() };
            EventHandler<LoadModuleCompletedEventArgs> onLoadModuleCompleted = (_, args) =>
            {
                if (args.Error != null)
                {
                    // A failed module is only logged here; this handler does not stop start-up.
                    Log.Warn($"Module {args.ModuleInfo.ModuleName} failed to initialize", args.Error);
                }
                else
                {
                    Log.Info($"Module {args.ModuleInfo.ModuleName} initialized");
                }
            };
            subscription.AddLoadModuleCompletedHandler(onLoadModuleCompleted);
            // The removal is parked in `anchors`, so the handler stays attached for the
            // bootstrapper's whole lifetime.
            Disposable.Create(() => subscription.RemoveLoadModuleCompletedHandler(onLoadModuleCompleted)).AddTo(anchors);

            base.InitializeModules();
            // The window's view model takes the services the modules register.
            ((Window)Shell).DataContext = Container.Resolve<MainWindow.ViewModels.MainWindowViewModel>();

            // The cast holds because ConfigureContainer registered PrismModuleLoader as the
            // IAppModuleLoader singleton; the field named moduleCatalog stores this loader.
            subscription.moduleCatalog = (PrismModuleLoader)Container.Resolve<IAppModuleLoader>();
            // Added to `anchors`, so disposing the bootstrapper also disposes the loader.
            subscription.moduleCatalog.AddTo(anchors);
        }

        public void Dispose()
        {
            // Releases the module-load handler, any start-up handlers still attached and the
            // module loader.
            anchors.Dispose();
        }

        /// <summary>
        /// State shared by the Loaded and ContentRendered handlers; InitializeShell fills its
        /// fields before attaching either handler.
        /// </summary>
        private sealed class ShellStartupContext
        {
            public LorraLia.WinRT.Prism.IWinRtBridge winRtBridge;
            public IUpdateSourceProvider updateSourceProvider;
            public SplashWindowHost splashPresenter;
            public Stopwatch startupStopwatch;
            public Window window;
            public CompositeDisposable subscriptions;
            /// <summary>
            /// The label delegates start null and are created on first use through `??=`, then
            /// reused.
            /// </summary>
            public Func<string> startupLabel;
            public Func<string> metricsLabel;
            public Func<string> readyLabel;

            internal void CloseSplashAndRecordTime()
            {
                {
                    {
                        var splash = splashPresenter;
                        {
                            {
                                {
                                    // Disposing the splash host is what closes the loading
                                    // overlay.
                                    splash.Dispose();
                                }
                            }
                        }

                        // Despite its name, this gauge records the elapsed time at the moment the
                        // splash closes.
                        AppBootstrapper.Log.Metrics.Measure.Gauge.SetTime("SplashWindow.FadeIn",
                            startupStopwatch.ElapsedMilliseconds);
                    }
                }

                AppBootstrapper.Log.Debug(startupLabel ??= () => "Disposing the loading overlay window");
            }

            internal void AddContentRenderedHandler(EventHandler handler)
            {
                {
                    {
                        {
                            window.ContentRendered += handler;
                        }
                    }
                }
            }

            internal void RemoveContentRenderedHandler(EventHandler handler)
            {
                {
                    {
                        {
                            window.ContentRendered -= handler;
                        }
                    }
                }
            }

            internal void RecordMetricsAndDispose()
            {
                {
                    {
                        {
                            AppBootstrapper.Log.Metrics.Measure.Gauge.SetTime("SplashWindow.FadeOut",
                                startupStopwatch.ElapsedMilliseconds);
                        }
                    }
                }

                AppBootstrapper.Log.Debug(metricsLabel ??= () => "Main window rendered, disposing splash window timer");
                {
                    {
                        {
                            // Removes both window handlers; it must come last because it detaches
                            // the handler that is currently running.
                            subscriptions.Dispose();
                        }
                    }
                }
            }

            internal void AddLoadedHandler(RoutedEventHandler handler)
            {
                {
                    {
                        {
                            window.Loaded += handler;
                        }
                    }
                }
            }

            internal void RemoveLoadedHandler(RoutedEventHandler handler)
            {
                {
                    {
                        {
                            window.Loaded -= handler;
                        }
                    }
                }
            }

            internal void RecordReadyTime()
            {
                // Set on Loaded, before the first render, so comparing it with the later gauges
                // shows how long rendering took.
                AppBootstrapper.Log.Metrics.Measure.Gauge.SetTime("Base.OnInitialized.PreRender",
                    startupStopwatch.ElapsedMilliseconds);
                {
                    {
                        {
                            AppBootstrapper.Log.Debug(
                                readyLabel ??= () => "Main window loaded, proceeding to MainWindow initialization");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Holds the module manager while its completion handler is attached and the loader once it
        /// is resolved.
        /// </summary>
        private sealed class ModuleManagerSubscription
        {
            public LorraLia.UI.Prism.Modularity.PrismModuleLoader moduleCatalog;

            public global::Prism.Modularity.IModuleManager
                moduleManager;

            internal void AddLoadModuleCompletedHandler(
                EventHandler<global::Prism.Modularity.LoadModuleCompletedEventArgs>
                    handler)
            {
                {
                    {
                        {
                            moduleManager.LoadModuleCompleted += handler;
                        }
                    }
                }
            }

            internal void RemoveLoadModuleCompletedHandler(
                EventHandler<global::Prism.Modularity.LoadModuleCompletedEventArgs>
                    handler)
            {
                {
                    {
                        {
                            moduleManager.LoadModuleCompleted -= handler;
                        }
                    }
                }
            }
        }
    }
}
