/*
 * Wires the UI's Prism startup on top of an already built Unity container. Prism is given that
 * container, and the module catalog is resolved from it as AppModuleCatalog. Three modules are
 * added to the catalog: the updater, the plugin loader, and a main module that depends on both.
 * While the container is configured, the catalog must also implement IAppModuleLoader, and it is
 * registered there as a singleton. The shell is the main window resolved from the container, and
 * ReleaseResources disposes everything collected in anchors.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Windows;
using LorraLia.Shared.Services;
using LorraLia.UI.MainWindow.Views;
using LorraLia.UI.Prism.Modularity;
using LorraLia.UI.SplashWindow.Services;
using JetBrains.Annotations;
using log4net;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Squirrel.Prism;
using PoeShared.Squirrel.Updater;
using Prism.Logging;
using Prism.Modularity;
using Prism.Unity;
using Unity;
using Unity.Lifetime;
using LoadModuleCompletedEventArgs = Prism.Modularity.LoadModuleCompletedEventArgs;

namespace LorraLia.UI.Prism
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    internal sealed class ShellBootstrapper : UnityBootstrapper
    {
        /// <summary>
        /// The container passed in from outside; CreateContainer hands this same instance to Prism
        /// instead of creating a new one.
        /// </summary>
        private readonly IUnityContainer container;
        /// <summary>
        /// Holds disposables tied to the bootstrapper's lifetime; ReleaseResources disposes all of
        /// them at once.
        /// </summary>
        private readonly CompositeDisposable anchors = new CompositeDisposable();

        private static readonly ILog Log = LogManager.GetLogger(typeof(ShellBootstrapper));

        public ShellBootstrapper(IUnityContainer container)
        {
            this.container = container;

            Log.Debug("Bootstrapper created");
        }

        /// <inheritdoc />
        protected override DependencyObject CreateShell()
        {
            Log.Info("Creating shell instance");
            // Resolving through the container lets Unity inject the main window's constructor
            // dependencies.
            return Container.Resolve<MainWindow.Views.MainWindow>();
        }

        /// <inheritdoc />
        protected override IUnityContainer CreateContainer()
        {
            // Returning the injected instance means any registrations made before the bootstrapper
            // ran stay visible to Prism and the modules.
            return container;
        }

        /// <inheritdoc />
        protected override IModuleCatalog CreateModuleCatalog()
        {
            Log.Info($"Creating module catalog");
            // Uses the injected field rather than the base Container property, so the catalog can
            // be resolved whether or not the base has assigned Container yet.
            return container.Resolve<AppModuleCatalog>();
        }

        /// <inheritdoc />
        protected override void ConfigureContainer()
        {
            Log.Debug($"Configuring container, container: {Container}, module catalog: {ModuleCatalog}, type: {ModuleCatalog.GetType()}");
            base.ConfigureContainer();
            
            if (ModuleCatalog is IAppModuleLoader appModuleLoader)
            {
                // Container-controlled lifetime makes every resolve of IAppModuleLoader return
                // this same catalog object that Prism is using.
                Container.RegisterInstance(appModuleLoader, new ContainerControlledLifetimeManager());
                return;
            }
            
            // Any catalog type that is not an IAppModuleLoader stops startup here.
            throw new ApplicationException($"{nameof(ModuleCatalog)} should implement {nameof(IAppModuleLoader)} inteface: {ModuleCatalog}");
        }

        /// <inheritdoc />
        protected override void ConfigureModuleCatalog()
        {
            Log.Debug("Configuring module catalog");
            var splashModuleType = typeof(UpdaterModule);

            // ModuleName is the short type name and ModuleType the assembly-qualified name, so
            // Prism can locate and create the module type from a string.
            ModuleCatalog.AddModule(new ModuleInfo
            {
                ModuleName = splashModuleType.Name,
                ModuleType = splashModuleType.AssemblyQualifiedName,
            });
            
            var pluginLoaderType = typeof(Loader.Prism.PlusLoaderModule);

            ModuleCatalog.AddModule(new ModuleInfo
            {
                ModuleName = pluginLoaderType.Name,
                ModuleType = pluginLoaderType.AssemblyQualifiedName,
            });

            var mainModuleType = typeof(MainModule);
            // DependsOn refers to the two ModuleName values above, so Prism initializes MainModule
            // only after UpdaterModule and PlusLoaderModule; the strings must match those names
            // exactly.
            ModuleCatalog.AddModule(new ModuleInfo
            {
                ModuleName = mainModuleType.Name,
                ModuleType = mainModuleType.AssemblyQualifiedName,
                DependsOn = new Collection<string>
                {
                    pluginLoaderType.Name,
                    splashModuleType.Name
                },
            });
        }
        
        public void ReleaseResources()
        {
            Log.Info($"Disposing bootstrapper");
            // Disposing the CompositeDisposable disposes each item it holds, and anything added to
            // it afterwards is disposed immediately.
            anchors.Dispose();
            Log.Info($"Disposed bootstrapper");
        }
    }
}
