using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using LorraLia.Shared;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Bindings.Models;
using LorraLia.UI.Bindings.ViewModels;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.Services;
using LorraLia.UI.ErrorReporting;
using LorraLia.UI.MainWindow.Services;
using LorraLia.UI.MainWindow.ViewModels;
using LorraLia.UI.Prism;
using LorraLia.UI.Prism.Modularity;
using LorraLia.UI.Sharing.ViewModels;
using LorraLia.UI.Triggers.AuraIsActive;
using PoeShared;
using PoeShared.Dialogs.Services;
using PoeShared.Dialogs.ViewModels;
using PoeShared.Modularity;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.Services;
using PoeShared.Squirrel.Update;
using PoeShared.UI;
using Prism.Ioc;
using Prism.Modularity;
using ReactiveUI;
using Unity;
using Xunit;

namespace LorraLia.Tests
{
    public sealed class StatusModule : IModule
    {
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
        }
    }

    public sealed class MainWindowTests
    {
        private sealed class Factory<T>(Func<T> create) : IFactory<T>
        {
            public T Create() => create();
        }

        private sealed record FixedClock(DateTime Now) : IClock
        {
            public DateTime UtcNow => Now.ToUniversalTime();
        }

        private sealed class FixedRandom(int value) : IRandomNumberGenerator
        {
            public int Next(int minValue, int maxValue) => value;
        }

        private sealed class Accessor : PoeShared.Scaffolding.DisposableReactiveObject, IApplicationAccessor
        {
            public bool IsLoaded => true;

            public int Exits { get; private set; }

            public void Exit() => Exits++;
        }

        private sealed class Reports : IExceptionReportingService, IExceptionDialogDisplayer, IExceptionReportHandler
        {
            public ExceptionDialogConfig Shown { get; private set; }

            public Task<ExceptionDialogConfig> PrepareConfig() => Task.FromResult(new ExceptionDialogConfig { Title = "prepared", ReportHandler = this });

            public void ShowDialog(ExceptionDialogConfig config) => Shown = config;

            public Task<string> UploadReportAsync(FileInfo exceptionReport) => Task.FromResult("id");
        }

        private sealed record Arguments(bool IsDebugMode) : IAppArguments
        {
            public string AppDataDirectory => null;

            public bool IsLazyMode => false;

            public System.Collections.Generic.IReadOnlyList<string> PrismModules => Array.Empty<string>();
        }

        [Fact]
        public async Task ProblemReportKeepsThePreparedHandlerUnderTheAppsTitleAndCrashCommandIsDebugOnly()
        {
            var reports = new Reports();
            using var monitor = new ErrorMonitorViewModel(new Arguments(false), reports, reports, Scheduler.Immediate);

            await monitor.ReportProblemCommand.ExecuteAsync(null);
            Assert.Equal("LorraLia", reports.Shown.Title);
            Assert.Same(reports, reports.Shown.ReportHandler);
            Assert.Null(monitor.ThrowExceptionCommand);
            using var debugMonitor = new ErrorMonitorViewModel(new Arguments(true), reports, reports, Scheduler.Immediate);
            Assert.NotNull(debugMonitor.ThrowExceptionCommand);
        }

        [Fact]
        public async Task MessageBoxShowsOneBoxAtATimeAndYesConfirms()
        {
            var service = new MessageBoxService(new Factory<MessageBoxViewModel>(() => new MessageBoxViewModel()));

            var answer = service.ShowConfirmation("Remove", "Remove the folder?");
            var box = service.MessageBox;
            Assert.True(box.IsOpen);
            Assert.Equal(new[] { MessageBoxElement.Yes, MessageBoxElement.No }, box.AvailableCommands);
            await Assert.ThrowsAsync<NotSupportedException>(() => service.ShowConfirmation("Other", "?"));

            box.CloseMessageBoxCommand.Execute(MessageBoxElement.Yes);
            Assert.True(await answer);
            Assert.Null(service.MessageBox);
        }

        [Fact]
        public async Task ModuleStatusListsCatalogModulesWithTheirStateAndLoadsTheRest()
        {
            var catalog = new ModuleCatalog();
            foreach (var name in new[] { "First", "Second" })
            {
                catalog.AddModule(new ModuleInfo { ModuleName = name, ModuleType = typeof(StatusModule).AssemblyQualifiedName, InitializationMode = InitializationMode.OnDemand });
            }
            var manager = new ModuleManager(catalog, new UnityContainer());
            using var status = new PrismModuleStatusViewModel(manager, catalog, new UiSharedResourceLatch(), null, new AppUpdateManager(), Scheduler.Immediate);

            manager.LoadModule("First");
            Assert.Equal(new[] { ("First", true), ("Second", false) }, status.Modules.OrderBy(x => x.ModuleName).Select(x => (x.ModuleName, x.IsLoaded)));
            Assert.False(status.AllModulesLoaded);

            await ((CommandWrapper) status.LoadAllModulesCommand).ExecuteAsync(null);
            Assert.All(status.Modules, x => Assert.True(x.IsLoaded));
            Assert.True(status.AllModulesLoaded);
        }

        [Theory]
        [InlineData(1, 15)]
        [InlineData(48, 120)]
        public void UpdateWatcherExitsAfter15MinutesOrAfterRandomMinutesOnceTheBuildIsADayOld(int buildAgeHours, int exitAfterMinutes)
        {
            var lastWrite = File.GetLastWriteTime(typeof(UpdateWatcher).Assembly.Location);
            var scheduler = new HistoricalScheduler();
            var accessor = new Accessor();
            using var watcher = new UpdateWatcher(new FixedClock(lastWrite.AddHours(buildAgeHours)), new FixedRandom(120), accessor, scheduler);

            scheduler.AdvanceBy(TimeSpan.FromMinutes(exitAfterMinutes) - TimeSpan.FromSeconds(1));
            Assert.Equal(0, accessor.Exits);
            scheduler.AdvanceBy(TimeSpan.FromSeconds(1));
            Assert.Equal(1, accessor.Exits);
        }

        [Fact]
        public void MainModuleStartsTheForcedPeriodicExitWhenItInitializes()
        {
            var container = new UnityContainer();
            var scheduler = new HistoricalScheduler();
            var accessor = new Accessor();
            container.RegisterInstance<IClock>(new FixedClock(File.GetLastWriteTime(typeof(UpdateWatcher).Assembly.Location).AddHours(1)));
            container.RegisterInstance<IApplicationAccessor>(accessor);
            container.RegisterInstance<IScheduler>("BackgroundScheduler", scheduler);
            container.RegisterInstance<IConfigProvider<LorraLia.UI.Phantom.PhantomConfig>>(new LoaderHubTests.TestConfigProvider<LorraLia.UI.Phantom.PhantomConfig>(new LorraLia.UI.Phantom.PhantomConfig()));
            // What App and the loader module, which this test leaves out, hand MainModule's status bar item.
            container.RegisterInstance<IAppArguments>(new Arguments(false));
            container.RegisterInstance<IExceptionReportHandler>(new Reports());
            container.RegisterInstance<IScheduler>("UiScheduler", scheduler);
            var catalog = new ModuleCatalog();
            catalog.AddModule(new ModuleInfo { ModuleName = nameof(MainModule), ModuleType = typeof(MainModule).AssemblyQualifiedName, InitializationMode = InitializationMode.OnDemand });

            new ModuleManager(catalog, container).LoadModule(nameof(MainModule));
            scheduler.AdvanceBy(TimeSpan.FromMinutes(15));
            Assert.Equal(1, accessor.Exits);
        }

        // MainWindowViewModel holds WPF types (GridLength, WindowState...), so these tests run what
        // its new-folder, new-aura, close and undo-close commands call, in the same way.
        [Fact]
        public async Task NewFolderAndNewAuraCommandsAddToTheWorkspaceUnderTheNextFreeName()
        {
            using var workspace = CoreTests.CreateWorkspace();

            // The tree adapter's FindTreeItemAsync loads the folder through the workspace.
            var folders = new[] { await workspace.LoadFolderAsync("New Folder"), await workspace.LoadFolderAsync("New Folder") };
            Assert.Equal(new[] { "New Folder", "New Folder (1)" }, folders.Select(x => x.FullPath));

            async Task<IAuraTreeAura> NewAura()
            {
                var properties = OverlayAuraProperties.Default with
                {
                    Path = "New Folder",
                    Name = PathUtils.GenerateValidName("Aura", x => !workspace.AurasByPath.Lookup(Path.Combine("New Folder", x)).HasValue)
                };
                return (await workspace.FindAurasAsync(new ImportOptions(new[] { properties }) { FixInvalidIds = true })).Single();
            }

            var auras = new[] { await NewAura(), await NewAura() };
            Assert.Equal(new[] { "New Folder/Aura", "New Folder/Aura (1)" }, auras.Select(x => x.FullPath));
        }

        [Fact]
        public async Task ClosedAuraComesBackOnUndoClose()
        {
            using var workspace = CoreTests.CreateWorkspace();
            var aura = workspace.TabListById.Lookup((await workspace.CreateAura(new OverlayAuraProperties { Id = "aura", FullPath = "Folder/Aura" })).Id).Value;

            await workspace.ShowAsync(aura);
            Assert.Equal(0, workspace.TabListById.Count);
            await workspace.UndoCloseTabCommand.ExecuteAsync(null);
            Assert.Equal("Folder/Aura", workspace.TabListById.Lookup("aura").Value.FullPath);
        }

        [Fact]
        public void ModuleTitleBarItemShowsUntilItsHandleIsDisposed()
        {
            using var blocks = new LorraLia.UI.MainWindow.Models.MainWindowBlocksRepository(Scheduler.Immediate);
            LorraLia.Shared.Services.IMainWindowBlocksRegistrator registrator = blocks;

            var handle = registrator.AddTitleBarItem("chat");
            Assert.Equal(new object[] { "chat" }, blocks.TitleBarItems);
            Assert.Empty(blocks.StatusBarItems);
            handle.Dispose();
            Assert.Empty(blocks.TitleBarItems);
        }

        private sealed class DialogContent : PoeShared.Scaffolding.DisposableReactiveObject, IMessageBoxViewModel<string>
        {
            public ICloseController<string> CloseController => null;
        }

        [Fact]
        public async Task DialogShowsOneContentAtATimeUntilTheActiveDialogIsClosed()
        {
            var service = new MessageBoxService(new Factory<MessageBoxViewModel>(() => new MessageBoxViewModel()));
            using var content = new DialogContent();

            var shown = service.ShowDialog("Export", content);
            Assert.Same(content, service.Dialog);
            await Assert.ThrowsAsync<NotSupportedException>(() => service.ShowDialog("Import", new DialogContent()));

            service.CloseDialog();
            await shown;
            Assert.Null(service.Dialog);
        }

        // MainWindowViewModel forwards the box and the dialog as the service it is handed raises them.
        [Fact]
        public async Task WindowSeesTheMessageBoxAndTheDialogOfTheRegisteredServiceComeAndGo()
        {
            using var start = new ProgramStart();
            var service = start.Container.Resolve<PoeShared.Dialogs.Services.IMessageBoxService>();
            var boxes = new List<IMessageBoxHost>();
            var dialogs = new List<(object Dialog, string Title)>();
            using var boxChanges = service.WhenAnyValue(x => x.MessageBox).Subscribe(boxes.Add);
            using var dialogChanges = service.WhenAnyValue(x => x.Dialog, x => x.DialogTitle).Subscribe(dialogs.Add);

            var answer = service.ShowConfirmation("Remove", "Remove the folder?");
            ((MessageBoxViewModel) boxes.Last()).CloseMessageBoxCommand.Execute(MessageBoxElement.No);
            Assert.False(await answer);
            using var content = new DialogContent();
            var shown = service.ShowDialog("Export", content);
            Assert.Equal((content, "Export"), dialogs.Last());
            service.CloseDialog();
            await shown;

            Assert.Equal(new[] { false, true, false }, boxes.Select(x => x != null));
            Assert.Null(dialogs.Last().Dialog);
        }

        [Fact]
        public async Task SettingsHostSavesAPagesChangeToItsConfigWithABackupAndLoadsItBackOnOpen()
        {
            using var start = new ProgramStart();
            var settings = start.Container.Resolve<IGenericSettingsViewModel>();

            await settings.OpenCommand.ExecuteAsync(null);
            var page = Assert.Single(settings.ModulesSettings.OfType<BindingsEditorSettingsViewModel>());
            page.ShowBindings = true;
            await settings.SaveConfigCommand.ExecuteAsync(null);
            var store = start.Container.Resolve<IConfigProvider>();
            store.Reload();
            Assert.True(((BindingsEditorConfig) store.Configs[typeof(BindingsEditorConfig).FullName]).ShowBindings);
            var configFile = Path.Combine(start.Arguments.AppDataDirectory, "config.json");
            Assert.Equal(File.ReadAllText(configFile), File.ReadAllText(Path.Combine(start.Arguments.AppDataDirectory, "backup", "config.json")));

            page.ShowBindings = false;
            await settings.OpenCommand.ExecuteAsync(null);
            Assert.True(page.ShowBindings);
        }

        [Fact]
        public async Task ExportOffersTheAurasItsAurasLinkAndAddsThem()
        {
            using var start = new ProgramStart();
            var workspace = start.Container.Resolve<IEyeAuraWorkspace>();
            var serializer = start.Container.Resolve<IAuraTreeConfigSerializer>();
            var link = new AuraIsActiveTriggerProperties { EvaluatorProperties = new() { LinkedAuraIds = new HashSet<string> { "linked" } } };
            await workspace.CreateAura(new OverlayAuraProperties { Id = "exported", FullPath = "Exported", TriggerProperties = new[] { new PoeConfigMetadata<IAuraProperties>(link) } });
            await workspace.CreateAura(new OverlayAuraProperties { Id = "linked", FullPath = "Linked" });

            // As the export command hands it the selected aura.
            using var export = start.Container.Resolve<IFactory<ExportMessageBoxViewModel>>().Create();
            export.Content = serializer.DeserializeFromText(serializer.Serialize(workspace.TabListById.Lookup("exported").Value));
            Assert.Equal(new[] { "linked" }, export.MissingLinkedAuras.Select(x => x.Id));
            await export.FindLinkedAurasCommand.ExecuteAsync(null);
            Assert.Equal(new[] { "exported", "linked" }, export.Content.Auras.Select(x => x.Id));
            Assert.False(export.HasMissingLinkedAuras);
        }

        [Fact]
        public async Task PastedAurasDownloadAtOnceAndTheirImportClosesTheDialog()
        {
            using var start = new ProgramStart();
            var workspace = start.Container.Resolve<IEyeAuraWorkspace>();
            var serializer = start.Container.Resolve<IAuraTreeConfigSerializer>();
            using var import = start.Container.Resolve<IFactory<ImportMessageBoxViewModel>>().Create();
            var shown = start.Container.Resolve<IMessageBoxService>().ShowDialog("Import Tabs", import);

            import.Content = serializer.Serialize(new AuraTreeConfig(new OverlayAuraProperties { Id = "pasted", FullPath = "Pasted" }));
            Assert.True(System.Threading.SpinWait.SpinUntil(() => import.AuraTree != null, TimeSpan.FromSeconds(5)));
            await import.ImportCommand.ExecuteAsync(null);
            // The dialog's end resumes on the test's context, a moment after the close.
            await shown.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal("Pasted", workspace.TabListById.Lookup("pasted").Value.FullPath);
        }
    }
}
