using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reflection;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Prism.Modularity;
using PoeShared.Modularity;
using PoeShared.Services;
using Prism.Ioc;
using Prism.Modularity;
using Unity;
using System.Threading.Tasks;
using LorraLia.NetworkAuras.Prism;
using LorraLia.Shared.Services;
using LorraLia.Social.Prism;
using LorraLia.UI.AuraListEvaluator;
using LorraLia.UI.AuraTree.Services;
using LorraLia.UI.Prism;
using LorraLia.Loader.Prism;
using LorraLia.Loader.Hub;
using LorraLia.Social.ViewModels;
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
        public async Task ProgramStartInitializesTheCatalogAndTheDiscoveredPluginModules()
        {
            var plugins = new[] { nameof(SocialModule), nameof(NetworkAurasModule) };
            using var start = new ProgramStart(plugins);

            Assert.All(start.Catalog.Modules.Where(x => x.ModuleName is nameof(MainModule) or nameof(PlusLoaderModule)), x => Assert.Equal(ModuleState.Initialized, x.State));
            Assert.NotNull(start.Container.Resolve<IEyeTreeViewAdapter>());
            Assert.NotNull(start.Container.Resolve<IAuraListEvaluatorViewModel>());
            Assert.NotNull(start.Container.Resolve<IEyeAuraWorkspace>());
            Assert.NotNull(start.Container.Resolve<IWindowSelectorService>());
            await LoaderHubTests.WaitUntil(() => plugins.All(x => start.Catalog.Modules.Any(y => y.ModuleName == x && y.State == ModuleState.Initialized)));
            // The loader's login panel and the social panel sit in the title bar.
            var titleBar = start.Container.Resolve<LorraLia.UI.MainWindow.Models.IMainWindowBlocksRepository>().TitleBarItems;
            Assert.Equal(new[] { typeof(HubConnectionStatusViewModel), typeof(DiscordIntegrationViewModel) }, titleBar.Select(x => x.GetType()));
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

        [Fact]
        public void ConfigThatFailsToLoadIsReplacedByTheNewestReadableBackupOrWithNoneByDefaults()
        {
            var arguments = new Arguments(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), false, Array.Empty<string>());
            var metadataReplacementService = new PoeConfigMetadataReplacementService();
            var serializer = new JsonConfigSerializer(metadataReplacementService);
            new ConfigProviderFromFile(arguments, metadataReplacementService).Save(new SampleConfig { Name = "old backup" });
            var configFile = new FileInfo(Path.Combine(arguments.AppDataDirectory, "config.json"));
            var backupDirectory = Directory.CreateDirectory(Path.Combine(arguments.AppDataDirectory, "backup"));
            File.Move(configFile.FullName, Path.Combine(backupDirectory.CreateSubdirectory("1").FullName, "config.json"));
            File.WriteAllText(Path.Combine(backupDirectory.CreateSubdirectory("2").FullName, "config.json"), "{ broken");
            File.WriteAllText(configFile.FullName, "{ broken");

            // The newest backup does not load either, so the older readable one is offered.
            var strategy = new ConfigLoadRecoveryStrategy(new PoeShared.Clock(), serializer, new ConfigProviderBackupStrategy(), new UseDefaultIfFailureConfigProviderStrategy());
            var findMostRecent = typeof(ConfigLoadRecoveryStrategy).GetMethod("TryFindMostRecent", BindingFlags.Instance | BindingFlags.NonPublic);
            var args = new object[] { backupDirectory, configFile.Name, null };
            Assert.True((bool)findMostRecent.Invoke(strategy, args));
            var (backupFile, backup) = ((FileInfo, ConfigProviderFromFile.PoeEyeCombinedConfig))args[2];
            Assert.Equal(Path.Combine(backupDirectory.FullName, "1", "config.json"), backupFile.FullName);
            Assert.Equal("old backup", ((SampleConfig)backup.Items.Single()).Name);

            // With no backup to offer, the file starts again from defaults.
            backupDirectory.Delete(true);
            Assert.False((bool)findMostRecent.Invoke(strategy, new object[] { Directory.CreateDirectory(backupDirectory.FullName), configFile.Name, null }));
            Assert.Empty(new ConfigProviderFromFile(arguments, metadataReplacementService, new UseDefaultIfFailureConfigProviderStrategy()).Configs);
            Assert.Throws<Newtonsoft.Json.JsonReaderException>(() => new ConfigProviderFromFile(arguments, metadataReplacementService));
            Directory.Delete(arguments.AppDataDirectory, true);
        }
    }
}
