using System.Collections.Generic;
using System.Collections.ObjectModel;
using Prism.Ioc;
using Prism.Modularity;
using Unity;
using Xunit;

namespace LorraLia.Tests
{
    public sealed class ModuleManagerTests
    {
        public sealed class InitOrder : List<string>
        {
        }

        public abstract class RecordingModule : IModule
        {
            private readonly InitOrder order;

            protected RecordingModule(InitOrder order)
            {
                this.order = order;
            }

            public void RegisterTypes(IContainerRegistry containerRegistry)
            {
            }

            public void OnInitialized(IContainerProvider containerProvider)
            {
                order.Add(GetType().Name);
            }
        }

        public sealed class CoreModule : RecordingModule { public CoreModule(InitOrder order) : base(order) { } }

        public sealed class LoaderModule : RecordingModule { public LoaderModule(InitOrder order) : base(order) { } }

        public sealed class ShellModule : RecordingModule { public ShellModule(InitOrder order) : base(order) { } }

        public sealed class PluginModule : RecordingModule { public PluginModule(InitOrder order) : base(order) { } }

        private static ModuleInfo Module<T>(InitializationMode mode, params string[] dependsOn)
        {
            return new ModuleInfo
            {
                ModuleName = typeof(T).Name,
                ModuleType = typeof(T).AssemblyQualifiedName,
                InitializationMode = mode,
                DependsOn = new Collection<string>(dependsOn),
            };
        }

        private static (ModuleManager manager, InitOrder order) CreateManager(params ModuleInfo[] modules)
        {
            var catalog = new ModuleCatalog();
            foreach (var module in modules)
            {
                catalog.AddModule(module);
            }

            var order = new InitOrder();
            var container = new UnityContainer();
            container.RegisterInstance(order);
            return (new ModuleManager(catalog, container), order);
        }

        [Fact]
        public void RunInitializesModulesAfterTheirDependencies()
        {
            var (manager, order) = CreateManager(
                Module<ShellModule>(InitializationMode.WhenAvailable, nameof(LoaderModule), nameof(CoreModule)),
                Module<LoaderModule>(InitializationMode.WhenAvailable, nameof(CoreModule)),
                Module<CoreModule>(InitializationMode.WhenAvailable));

            manager.Run();

            Assert.Equal(new[] { nameof(CoreModule), nameof(LoaderModule), nameof(ShellModule) }, order);
        }

        [Fact]
        public void OnDemandModuleWaitsForLoadModuleAndBringsItsDependency()
        {
            var (manager, order) = CreateManager(
                Module<PluginModule>(InitializationMode.OnDemand, nameof(CoreModule)),
                Module<CoreModule>(InitializationMode.OnDemand));
            var completed = new List<string>();
            manager.LoadModuleCompleted += (_, e) => completed.Add(e.Error == null ? e.ModuleInfo.ModuleName : e.Error.Message);

            manager.Run();
            Assert.Empty(order);

            manager.LoadModule(nameof(PluginModule));
            manager.LoadModule(nameof(PluginModule));

            Assert.Equal(new[] { nameof(CoreModule), nameof(PluginModule) }, order);
            Assert.Equal(order, completed);
        }
    }
}
