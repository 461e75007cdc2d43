using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Concurrency;
using LorraLia.UI.Prism.Modularity;
using PoeShared.Modularity;
using PoeShared.Services;
using Prism.Ioc;
using Prism.Modularity;
using Unity;
using Xunit;

namespace LorraLia.Tests
{
    /// <summary>A plugin module in an assembly on disk: this test assembly.</summary>
    public sealed class DiscoveredModule : IDynamicModule
    {
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
        }
    }

    public sealed record SampleConfig : IPoeEyeConfigVersioned
    {
        public string Name { get; set; }

        public int Version { get; set; } = 1;
    }

    public sealed class StartTests
    {
        private sealed record Arguments(string AppDataDirectory, bool IsLazyMode, IReadOnlyList<string> PrismModules) : IAppArguments
        {
            public bool IsDebugMode => false;
        }

        [Fact]
        public void ModuleLoaderFindsDynamicModuleInAssemblyOnDiskAndInitializesIt()
        {
            var catalog = new ModuleCatalog();
            var arguments = new Arguments(null, true, new[] { nameof(DiscoveredModule) });

            using (new PrismModuleLoader(new SevenZipWrapper(), catalog, new ModuleManager(catalog, new UnityContainer()), arguments, Scheduler.Immediate))
            {
                var module = Assert.Single(catalog.Modules, x => x.ModuleName == nameof(DiscoveredModule));
                Assert.Equal(typeof(DiscoveredModule).Assembly.Location, module.Ref);
                Assert.Equal(ModuleState.Initialized, module.State);
            }
        }

        [Fact]
        public void ConfigFromFileIsSavedAndReloadedAlsoUnderAReplacedTypeName()
        {
            var arguments = new Arguments(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), false, Array.Empty<string>());
            var metadataReplacementService = new PoeConfigMetadataReplacementService();
            new ConfigProviderFromFile(arguments, metadataReplacementService).Save(new SampleConfig { Name = "saved", Version = 2 });

            var reloaded = new ConfigProviderFromFile(arguments, metadataReplacementService);
            Assert.Equal(new SampleConfig { Name = "saved", Version = 2 }, Assert.Single(reloaded.Configs.Values));

            var configFile = Path.Combine(arguments.AppDataDirectory, "config.json");
            File.WriteAllText(configFile, File.ReadAllText(configFile).Replace("LorraLia.Tests.SampleConfig, LorraLia.Tests", "OldProvider+SampleConfig, Old.Assembly"));
            metadataReplacementService.AddMetadataReplacement("OldProvider+SampleConfig, Old.Assembly", typeof(SampleConfig));
            reloaded.Reload();
            Assert.Equal(new SampleConfig { Name = "saved", Version = 2 }, Assert.Single(reloaded.Configs.Values));
            Directory.Delete(arguments.AppDataDirectory, true);
        }
    }
}
