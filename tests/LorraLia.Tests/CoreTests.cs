using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using DynamicData;
using LorraLia.Loader.Services;
using LorraLia.Shared;
using LorraLia.Shared.Modularity;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.Services;
using LorraLia.UI.ImportExport;
using LorraLia.UI.Sharing.Services;
using LorraLia.UI.Sharing.ViewModels;
using LorraLia.UI.Sync.Merge;
using LorraLia.UI.Triggers.AuraIsActive;
using Newtonsoft.Json.Linq;
using PoeShared.Dialogs.Services;
using PoeShared.Dialogs.ViewModels;
using PoeShared.Modularity;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using Xunit;

namespace LorraLia.Tests
{
    public sealed class CoreTests
    {
        private sealed class Clock : IClock
        {
            public DateTime UtcNow => DateTime.UtcNow;

            public DateTime Now => DateTime.Now;
        }

        private sealed class Factory<T, TParam> : IFactory<T, TParam>
        {
            private readonly Func<TParam, T> create;

            public Factory(Func<TParam, T> create) => this.create = create;

            public T Create(TParam param) => create(param);
        }

        public sealed class TestTriggerProperties : AuraTriggerPropertiesBase
        {
            public override int Version { get; set; } = 1;
        }

        public sealed class TestActionProperties : AuraActionPropertiesBase
        {
            public override int Version { get; set; } = 1;
        }

        private sealed class TestTrigger : AuraTriggerBase<TestTriggerProperties>
        {
            public override string TriggerName => "Test";

            public override string TriggerDescription => "Test";
        }

        private sealed class CountingAction : AuraActionBase<TestActionProperties>
        {
            public int Count;

            public override string ActionName => "Count";

            public override string ActionDescription => "Count";

            protected override void ExecuteInternal() => Interlocked.Increment(ref Count);
        }

        /// <summary>A tab of the workspace: only its settings, handed out as a copy like a model's.</summary>
        private sealed class Tab : DisposableReactiveObject, IOverlayAuraTabViewModel
        {
            private OverlayAuraProperties properties;

            public Tab(OverlayAuraProperties properties) => this.properties = properties;

            public OverlayAuraProperties Properties { get => properties with { }; set => properties = value; }

            IAuraProperties IAuraModel.Properties { get => Properties; set => Properties = (OverlayAuraProperties) value; }

            public string Id => properties.Id;

            public string Name => properties.Name;

            public string Path => properties.Path;

            public string FullPath { get => properties.FullPath; set => properties = properties with { FullPath = value }; }

            public bool IsSelected { get; set; }

            public IAuraFolderModel ParentFolder => null;

            public IAuraContext Model => null;

            public bool IsActive => false;

            public bool IsInitialized => true;

            public DateTime CreatedAt => default;

            public bool IsLoaded => true;

            public bool IsArchived => false;

            public AuraEditMode EffectiveEditMode => AuraEditMode.None;

            public bool? IsReady => true;

            public ICommand LoadAuraCommand => null;

            public ICommand UnloadAuraCommand => null;

            public ICommand RestoreDirectoryCommand => null;

            public ICommand ArchiveDirectoryCommand => null;

            public bool HasOnlyTriggers => false;

            public bool HasOverlay => false;

            public string Icon => null;
        }

        /// <summary>Answers each import conflict with the next of the given choices.</summary>
        private sealed class ConflictAnswers : IMessageBoxService
        {
            private readonly Queue<ConflictResolution> answers;

            public ConflictAnswers(params ConflictResolution[] answers) => this.answers = new Queue<ConflictResolution>(answers);

            public Task<bool> ShowConfirmation(string title, string content) => Task.FromResult(true);

            public Task<(MessageBoxElement DialogResult, string InputContent)> ShowMessageBox(string title, string content, string inputContent, bool isInputEnabled, params MessageBoxElement[] buttons)
            {
                var answer = answers.Dequeue();
                return Task.FromResult((buttons.Single(x => Equals(x.Value, answer)), inputContent));
            }
        }

        internal static AuraFolderService CreateFolders() => new(new Clock(), new Factory<IAuraFolderModel, AuraFolderProperties>(x => new AuraFolderModel(x, null, null)), new UniqueIdGenerator());

        internal static AuraSyncService CreateWorkspace(ILicenseSession licenseSession = null, IMessageBoxService messageBoxService = null, AuraFolderService folders = null)
        {
            var idGenerator = new UniqueIdGenerator();
            folders ??= CreateFolders();
            return new AuraSyncService(
                new AuraImporter(idGenerator, messageBoxService),
                null,
                new AuraTreeConfigSerializer(null),
                new Factory<IOverlayAuraTabViewModel, OverlayAuraProperties>(x => new Tab(x)),
                folders,
                idGenerator,
                null,
                new UiSharedResourceLatch(),
                null,
                licenseSession ?? new TokenLicenseStore(typeof(CoreTests).PrepareLogger()));
        }

        internal static OverlayAuraProperties Aura(string id, string fullPath) => new() { Id = id, FullPath = fullPath };

        private static void WaitFor(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(5)));

        [Fact]
        public void AuraTurnsActiveWhileItsTriggerHoldsAndRunsItsActionsUnlessTheWorkspaceIsPaused()
        {
            using var workspace = CreateWorkspace();
            using var aura = new ComplexAuraModel(null, new Clock(), workspace, null, null);
            aura.Properties = new AuraModelProperties { Id = "aura", FullPath = "Folder/Aura" };
            var trigger = new TestTrigger();
            var (onEnter, whileActive, onExit) = (new CountingAction(), new CountingAction(), new CountingAction());
            aura.Triggers.Add(trigger);
            aura.OnEnterActions.Add(onEnter);
            aura.WhileActiveActions.Add(whileActive);
            aura.OnExitActions.Add(onExit);
            Assert.Equal(("Aura", "Folder"), (aura.Name, aura.Path));
            Assert.False(aura.IsPaused);

            trigger.TriggerValue = true;
            Assert.True(aura.IsActive);
            WaitFor(() => onEnter.Count == 1 && whileActive.Count > 0);
            Assert.Equal(0, onExit.Count);

            trigger.TriggerValue = false;
            Assert.False(aura.IsActive);
            WaitFor(() => onExit.Count == 1);
            Assert.Equal(1, onEnter.Count);

            // Saving keeps the parts; a paused workspace pauses the aura, so its actions do not run.
            Assert.Single(aura.Properties.TriggerProperties);
            Assert.Single(aura.Properties.OnExitActionProperties);
            using (workspace.Pause())
            {
                Assert.True(aura.IsPaused);
                trigger.TriggerValue = true;
                Thread.Sleep(200);
                trigger.TriggerValue = false;
                Thread.Sleep(200);
            }

            Assert.Equal((1, 1), (onEnter.Count, onExit.Count));
        }

        [Fact]
        public void AuraItemLoadAndUnloadCommandsStartAndStopTheAurasRuntime()
        {
            using var workspace = CreateWorkspace();
            var folders = new AuraFolderService(new Clock(), new Factory<IAuraFolderModel, AuraFolderProperties>(x => new AuraFolderModel(x, null, null)), new UniqueIdGenerator());
            using var item = new AuraItemViewModel(
                new OverlayAuraProperties { Id = "aura", FullPath = "Folder/Aura", IsLoaded = false },
                folders,
                new Clock(),
                new Factory<IEyeAuraModel, LorraLia.Shared.Model.IAuraModelController>(x => new ComplexAuraModel(x, new Clock(), workspace, null, null)),
                new UiSharedResourceLatch(),
                System.Reactive.Concurrency.Scheduler.Immediate,
                System.Reactive.Concurrency.Scheduler.Immediate);
            Assert.Null(item.Model);

            item.LoadAuraCommand.Execute(null);
            var model = Assert.IsType<ComplexAuraModel>(item.Model);
            Assert.Equal(("Folder/Aura", true), (model.FullPath, item.IsLoaded));

            item.UnloadAuraCommand.Execute(null);
            Assert.Null(item.Model);
            Assert.False(item.IsLoaded);
            Assert.True(model.Anchors.IsDisposed);
        }

        private sealed record Window(IntPtr Handle, string Title, string ProcessName) : PoeShared.Native.IWindowHandle
        {
            public int ProcessId => 0;

            public DateTime CreatedAt => default;

            public System.Drawing.Rectangle WindowBounds => default;

            public System.Drawing.Rectangle ClientBounds => default;

            public int ZOrder => 0;

            public bool IsVisibleAndValid() => true;
        }

        [Fact]
        public void WindowMatchFindsByTitleOrProcessNarrowsAfterAnArrowAndFallsBackOnlyWhenNothingMatched()
        {
            var (notepad, game) = (new Window(1, "Notes - Notepad", "notepad"), new Window(2, "Game", "game"));
            var windows = new[] { notepad, game };
            var matcher = new WindowMatcher();

            Assert.Equal(new[] { notepad }, matcher.FindMatches(windows, new LorraLia.Shared.Services.WindowMatchParams("NOTEPAD")));
            Assert.Empty(matcher.FindMatches(windows, new LorraLia.Shared.Services.WindowMatchParams("notepad -> game")));
            Assert.Equal(new[] { game }, matcher.FindMatches(windows, new LorraLia.Shared.Services.WindowMatchParams("missing <- game")));
            Assert.Equal(new[] { notepad }, matcher.FindMatches(windows, new LorraLia.Shared.Services.WindowMatchParams("notepad <- game")));
        }

        [Fact]
        public async Task WorkspaceAddsDuplicatesClosesAndUndoesTheClose()
        {
            using var workspace = CreateWorkspace();
            var aura = await workspace.CreateAura(Aura("aura", "Folder/Aura"));
            Assert.Equal("Folder/Aura", aura.FullPath);

            await workspace.ExecuteAsync(workspace.TabListById.Lookup("aura").Value);
            var copy = Assert.Single(workspace.TabListById.Items, x => x.Id != "aura");
            Assert.Equal("Folder/Aura (1)", copy.FullPath);

            await workspace.CloseTabAsync("aura");
            Assert.False(workspace.TabListById.Lookup("aura").HasValue);
            await workspace.UndoCloseTabCommand.ExecuteAsync(null);
            Assert.Null(workspace.UndoCloseTabCommand.Error);
            Assert.Equal("Folder/Aura", workspace.TabListById.Lookup("aura").Value.FullPath);
            Assert.Equal(2, workspace.TabListById.Count);

            // Undo with nothing closed restores nothing.
            await workspace.UndoCloseTabCommand.ExecuteAsync(null);
            Assert.Equal(2, workspace.TabListById.Count);
        }

        [Fact]
        public async Task ImportedAuraThatClashesByIdOrNameIsCopiedOrReplacesTheExistingOneOrIsRefused()
        {
            using var workspace = CreateWorkspace();
            await workspace.CreateAura(Aura("aura", "Aura"));

            await Assert.ThrowsAsync<NotSupportedException>(() => workspace.Import(new ImportOptions(Aura("other", "Aura"))));

            await workspace.Import(new ImportOptions(Aura("other", "Aura")) { ConflictResolutionStrategy = ConflictResolution.CopyAll });
            Assert.Equal("Aura (1)", workspace.TabListById.Lookup("other").Value.FullPath);

            await workspace.Import(new ImportOptions(Aura("aura", "Renamed")) { ConflictResolutionStrategy = ConflictResolution.ReplaceAll });
            Assert.Equal("Renamed", workspace.TabListById.Lookup("aura").Value.FullPath);
            Assert.Equal(2, workspace.TabListById.Count);

            // A clash by name in another letter case is copied under a free name too.
            Assert.True(Task.Run(() => workspace.Import(new ImportOptions(Aura("lower", "renamed")) { ConflictResolutionStrategy = ConflictResolution.CopyAll })).Wait(TimeSpan.FromSeconds(5)));
            Assert.Equal("renamed (1)", workspace.TabListById.Lookup("lower").Value.FullPath);

            // An aura copied under a new id takes along the links of the auras imported with it.
            var link = new AuraIsActiveTriggerProperties { EvaluatorProperties = new AuraEvaluatorProperties { LinkedAuraIds = new HashSet<string> { "aura" } } };
            await workspace.Import(new ImportOptions(Aura("aura", "Copy"), Aura("linked", "Linked") with { TriggerProperties = new[] { new PoeConfigMetadata<IAuraProperties>(link) } }) { ConflictResolutionStrategy = ConflictResolution.CopyAll });
            var copy = Assert.Single(workspace.TabListById.Items, x => x.FullPath == "Copy");
            Assert.Equal(new[] { copy.Id }, ((AuraIsActiveTriggerProperties)((Tab)workspace.TabListById.Lookup("linked").Value).Properties.TriggerProperties.Single().Value).LinkedAuraIds);
        }

        [Fact]
        public void UnlicensedWorkspaceRunsAtMostTenAurasAtOnceEvenWithAnUnsignedLicence()
        {
            var licenseSession = new TokenLicenseStore(typeof(CoreTests).PrepareLogger());
            licenseSession.SetLicense("<License><Customer><Name>user</Name></Customer><Signature>x</Signature></License>");
            using var workspace = CreateWorkspace(licenseSession);
            var auras = Enumerable.Range(0, 11).Select(_ =>
            {
                var aura = (Model: new ComplexAuraModel(null, new Clock(), workspace, null, null), Trigger: new TestTrigger(), Action: new CountingAction());
                aura.Model.Triggers.Add(aura.Trigger);
                aura.Model.OnEnterActions.Add(aura.Action);
                return aura;
            }).ToArray();

            foreach (var aura in auras.Take(10))
            {
                aura.Trigger.TriggerValue = true;
                WaitFor(() => aura.Action.Count == 1);
            }
            auras[10].Trigger.TriggerValue = true;
            Thread.Sleep(200);
            Assert.Equal(0, auras[10].Action.Count);

            auras[0].Trigger.TriggerValue = false;
            WaitFor(() => auras[10].Action.Count == 1);
            Array.ForEach(auras, x => x.Model.Dispose());
        }

        [Fact]
        public async Task ExportedAurasImportUnderAPrefixAndAClashIsCopiedOrReplacesTheExistingOne()
        {
            using var workspace = CreateWorkspace(messageBoxService: new ConflictAnswers(ConflictResolution.Copy, ConflictResolution.Copy, ConflictResolution.Copy, ConflictResolution.Copy, ConflictResolution.Replace));
            await workspace.CreateAura(Aura("aura", "Folder/Aura"));
            var serializer = new AuraTreeConfigSerializer(new JsonConfigSerializer(new PoeConfigMetadataReplacementService()));
            var exported = serializer.Serialize(workspace.TabListById.Lookup("aura").Value);

            using var import = new ImportMessageBoxViewModel(null, workspace, null, serializer, new ShareProviderRegistry(), new ConflictAnswers());
            async Task Import(string prefix)
            {
                import.Content = exported;
                await import.DownloadCommand.ExecuteAsync(null);
                import.ImportPath = prefix;
                await import.ImportCommand.ExecuteAsync(null);
                Assert.Null(import.ImportCommand.Error);
            }

            // The export keeps the aura's id, so each import clashes with the original by id (copied
            // under a new id) and then with the earlier import by path: copied, then replaced.
            await Import("Imported");
            var imported = Assert.Single(workspace.TabListById.Items, x => x.Id != "aura");
            Assert.Equal(("Imported/Folder/Aura", "Folder/Aura"), (imported.FullPath, workspace.TabListById.Lookup("aura").Value.FullPath));
            await Import("Imported");
            Assert.Single(workspace.TabListById.Items, x => x.FullPath == "Imported/Folder/Aura (1)");
            await Import("Imported");
            Assert.Equal(3, workspace.TabListById.Count);
            Assert.NotEqual(imported.Id, Assert.Single(workspace.TabListById.Items, x => x.FullPath == "Imported/Folder/Aura").Id);
        }

        [Fact]
        public void FolderSyncMergerTellsTheChangesOfAnAuraAndMergesLocalAndRemoteChangesOverTheOriginal()
        {
            var serializer = new JsonConfigSerializer(new PoeConfigMetadataReplacementService());
            using var merger = new JsonMerger(serializer, null);
            var original = Aura("aura", "Folder/Aura");
            var local = original with { Name = "Renamed" };
            var remote = original with { IsArchived = true };

            Assert.False(merger.TryGetDifferences(original with { Version = 5 }, original, out var none));
            Assert.Empty(none);
            Assert.True(merger.TryGetDifferences(local, original, out var differences));
            Assert.Contains("Renamed", Assert.Single(differences, x => x.Contains("/Name")));

            var merge = typeof(JsonMerger).GetMethod("MergeJson", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var merged = (JToken)merge.Invoke(merger, new object[] { serializer.Serialize(remote), serializer.Serialize(local), serializer.Serialize(original) });
            Assert.Equal(("Renamed", true), ((string)merged["Name"], (bool)merged["IsArchived"]));
            // A property the remote side removed is gone from the merge, beside the local change.
            var removed = (JToken)merge.Invoke(merger, new object[] { "{\"A\":1}", "{\"A\":2,\"B\":2}", "{\"A\":1,\"B\":2}" });
            Assert.Equal("{\"A\":2}", removed.ToString(Newtonsoft.Json.Formatting.None));
        }
    }
}
