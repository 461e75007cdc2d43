// Stand-in for Prism (the open-source MVVM library): the Unity bootstrapper. Run creates the
// container and the module catalog, lets the subclass fill the catalog, registers the catalog,
// the module manager and the module-facing container adapters, points the common service locator
// at the container, creates and initializes the shell, then runs the module manager.
using System;
using System.Collections.Generic;
using System.Windows;
using CommonServiceLocator;
using Prism.Ioc;
using Prism.Modularity;
using Unity;

namespace Prism.Unity
{
    public abstract class UnityBootstrapper
    {
        protected IUnityContainer Container { get; private set; }

        protected IModuleCatalog ModuleCatalog { get; private set; }

        protected DependencyObject Shell { get; private set; }

        public void Run()
        {
            Container = CreateContainer();
            ModuleCatalog = CreateModuleCatalog();
            ConfigureModuleCatalog();
            ConfigureContainer();
            // The module catalogs read the catalog and the manager through the service locator.
            var serviceLocator = new UnityServiceLocator(Container);
            ServiceLocator.SetLocatorProvider(() => serviceLocator);
            Shell = CreateShell();
            InitializeShell();
            InitializeModules();
        }

        protected virtual IUnityContainer CreateContainer()
        {
            return new UnityContainer();
        }

        protected virtual IModuleCatalog CreateModuleCatalog()
        {
            return new Modularity.ModuleCatalog();
        }

        protected virtual void ConfigureModuleCatalog()
        {
        }

        protected virtual void ConfigureContainer()
        {
            Container.RegisterInstance(ModuleCatalog);
            Container.RegisterSingleton<IModuleManager, ModuleManager>();
            var adapter = new UnityContainerAdapter(Container);
            Container.RegisterInstance<IContainerRegistry>(adapter);
            Container.RegisterInstance<IContainerProvider>(adapter);
        }

        protected abstract DependencyObject CreateShell();

        protected virtual void InitializeShell()
        {
        }

        protected virtual void InitializeModules()
        {
            Container.Resolve<IModuleManager>().Run();
        }

        private sealed class UnityServiceLocator : ServiceLocatorImplBase
        {
            private readonly IUnityContainer container;

            public UnityServiceLocator(IUnityContainer container)
            {
                this.container = container;
            }

            protected override object DoGetInstance(Type serviceType, string key)
            {
                return container.Resolve(serviceType, key);
            }

            protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
            {
                return container.ResolveAll(serviceType);
            }
        }
    }
}
