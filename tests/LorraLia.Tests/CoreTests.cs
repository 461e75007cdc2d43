using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using DynamicData;
using LorraLia.Loader.Services;
using LorraLia.Shared;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.Services;
using LorraLia.UI.ImportExport;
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

        private static AuraSyncService CreateWorkspace(ILicenseSession licenseSession = null)
        {
            var idGenerator = new UniqueIdGenerator();
            var folders = new AuraFolderService(new Clock(), new Factory<IAuraFolderModel, AuraFolderProperties>(x => new AuraFolderModel(x, null, null)), idGenerator);
            return new AuraSyncService(
                new AuraImporter(idGenerator, null),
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

        private static OverlayAuraProperties Aura(string id, string fullPath) => new() { Id = id, FullPath = fullPath };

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
        }

        [Fact]
        public async Task UnlicensedWorkspaceRunsAtMostTenAurasAtOnceEvenWithAnUnsignedLicence()
        {
            var licenseSession = new TokenLicenseStore(typeof(CoreTests).PrepareLogger());
            licenseSession.SetLicense("<License><Customer><Name>user</Name></Customer><Signature>x</Signature></License>");
            using var workspace = CreateWorkspace(licenseSession);

            var slots = await Task.WhenAll(Enumerable.Range(0, 10).Select(_ => workspace.BeginOperationAsync(CancellationToken.None)));
            var eleventh = workspace.BeginOperationAsync(CancellationToken.None);
            await Task.Delay(200);
            Assert.False(eleventh.IsCompleted);

            slots[0].Dispose();
            (await eleventh).Dispose();
        }
    }
}
