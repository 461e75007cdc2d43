using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Concurrency;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using LorraLia.Shared;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Core.ViewModels;
using LorraLia.UI.AuraTree.Services;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.AuraEditor.ViewModels;
using LorraLia.UI.FolderEditor;
using LorraLia.UI.Prism.Modularity;
using LorraLia.UI.Sync;
using LorraLia.UI.Sync.Merge;
using LorraLia.UI.Sync.Subscriptions;
using LorraLia.UI.Sharing.ViewModels;
using LorraLia.Loader.Prism;
using LorraLia.Loader.Shared.Api;
using PoeShared;
using PoeShared.Modularity;
using PoeShared.Prism;
using PoeShared.Dialogs.Services;
using PoeShared.Scaffolding.WPF;
using Unity;
using Xunit;
using static LorraLia.Tests.CoreTests;
using AuraSyncService = LorraLia.UI.Core.Services.AuraSyncService;

namespace LorraLia.Tests
{
    public sealed class SyncTests
    {
        private sealed class Factory<T, TParam>(Func<TParam, T> create) : IFactory<T, TParam>
        {
            public T Create(TParam param) => create(param);
        }

        private sealed class NoSavedSyncs : IConfigProvider<AuraSyncConfig>
        {
            public AuraSyncConfig ActualConfig { get; } = new();

            public IObservable<T> ListenTo<T>(Expression<Func<AuraSyncConfig, T>> fieldToMonitor) => throw new NotSupportedException();

            public void Save(AuraSyncConfig config)
            {
            }
        }

        /// <summary>A source that keeps what is uploaded to it.</summary>
        private sealed class UploadTarget(AuraFolderValueSubscriptionConfig config) : FolderSubscriptionBase<AuraFolderValueSubscriptionConfig>(config, new Clock())
        {
            public AuraTreeConfig Uploaded { get; private set; }

            public override Task<AuraTreeConfig> QueryTree() => Task.FromResult(ActualTreeConfig);

            public override Task Update(AuraTreeConfig auraTree) => Task.FromResult(Uploaded = auraTree);
        }

        private static void WaitFor(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(5)));

        private static AuraFolderSyncProperties CloneOf(AuraFolderSubscriptionConfig source) => new() { TargetFolderPath = "Target", IsLocalClone = true, SubscriptionConfig = source };

        private static AuraFolderSynchronizer Sync(AuraSyncService workspace, AuraFolderSyncProperties properties, IFactory<IFolderSubscription, AuraFolderSubscriptionConfig> subscriptions)
        {
            var serializer = new JsonConfigSerializer(new PoeConfigMetadataReplacementService());
            return new AuraFolderSynchronizer(properties, new Clock(), null, serializer, new UniqueIdGenerator(), new SyncChangesCalculator(new JsonMerger(serializer, null), workspace), workspace, subscriptions);
        }

        private static async Task ApplyWhenPlanned(AuraFolderSynchronizer sync, string auraPath)
        {
            WaitFor(() => sync.PendingChanges != null && sync.PendingChanges.Auras.Any(x => x.FullPath == auraPath));
            await sync.ApplyPendingChanges();
        }

        private static OverlayAuraProperties AuraAt(AuraSyncService workspace, string fullPath) => workspace.TabListById.Items.Single(x => x.FullPath == fullPath).Properties;

        [Fact]
        public async Task FolderSyncedToALocalFolderPicksUpAChangeMadeInThatFolder()
        {
            using var workspace = CreateWorkspace();
            await workspace.CreateFolderAsync(new AuraFolderProperties { Id = "source", FullPath = "Source" });
            await workspace.CreateFolderAsync(new AuraFolderProperties { Id = "target", FullPath = "Target" });
            await workspace.CreateAura(Aura("a", "Source/A"));
            using var sync = Sync(workspace, CloneOf(new LocalFolderAuraSubscriptionConfig { FolderPath = "Source" }), new FolderSubscriptionFactory(new Clock(), workspace, null, null));

            await sync.Subscription.RefreshTree();
            await ApplyWhenPlanned(sync, "Target/A");
            WaitFor(() => workspace.TabListById.Items.Any(x => x.FullPath == "Target/A"));
            var cloneId = AuraAt(workspace, "Target/A").Id;
            Assert.NotEqual("a", cloneId);

            // The change: an aura edited and one added in the source folder.
            var source = workspace.TabListById.Lookup("a").Value;
            source.Properties = source.Properties with { IsArchived = true };
            await workspace.CreateAura(Aura("b", "Source/B"));
            await sync.Subscription.RefreshTree();
            await ApplyWhenPlanned(sync, "Target/B");
            WaitFor(() => workspace.TabListById.Items.Any(x => x.FullPath == "Target/B") && AuraAt(workspace, "Target/A").IsArchived);
            Assert.Equal(cloneId, AuraAt(workspace, "Target/A").Id);
        }

        [Fact]
        public async Task UploadFromASyncedCloneKeepsTheLocalEditUnderTheSourceIdsAndPaths()
        {
            using var workspace = CreateWorkspace();
            await workspace.CreateFolderAsync(new AuraFolderProperties { Id = "target", FullPath = "Target" });
            var config = new AuraFolderValueSubscriptionConfig { AuraTree = new AuraTreeConfig(Aura("a", "Shared/A")) };
            using var sync = Sync(workspace, CloneOf(config), new Factory<IFolderSubscription, AuraFolderSubscriptionConfig>(x => new UploadTarget((AuraFolderValueSubscriptionConfig)x)));
            await ApplyWhenPlanned(sync, "Target/A");
            WaitFor(() => workspace.TabListById.Items.Any(x => x.FullPath == "Target/A"));

            var clone = workspace.TabListById.Items.Single(x => x.FullPath == "Target/A");
            clone.Properties = clone.Properties with { IsArchived = true };
            await sync.PublishChanges();

            var uploaded = Assert.Single(((UploadTarget)sync.Subscription).Uploaded.Auras);
            Assert.Equal(("a", "Shared/A", true), (uploaded.Id, uploaded.FullPath, uploaded.IsArchived));
        }

        /// <summary>The folder node's Sync button, then the sync dialog that it shows with the given source.</summary>
        private static async Task<ReactiveFolderTreeItemViewModel> SyncThroughTheFolderNode(ProgramStart start, string folderPath, string source)
        {
            var node = start.Container.Resolve<IEyeTreeViewAdapter>().TreeViewItems.OfType<ReactiveFolderTreeItemViewModel>().Single(x => x.Folder.FullPath == folderPath);
            node.ShowSyncEditorCommand.Execute(null);
            var dialog = (AuraSyncMessageBoxViewModel) start.Container.Resolve<IMessageBoxService>().Dialog;
            dialog.Content = source;
            await ((CommandWrapper) dialog.SyncCommand).ExecuteAsync(null);
            // The dialog's end resumes on the test's context, a moment after the close.
            WaitFor(() => start.Container.Resolve<IMessageBoxService>().Dialog == null);
            return node;
        }

        [Fact]
        public async Task FolderSyncedToALocalFolderThroughItsNodeGetsItsAurasLockedUntilTheSyncIsRemoved()
        {
            using var start = new ProgramStart();
            var workspace = start.Container.Resolve<IEyeAuraWorkspace>();
            await workspace.CreateFolderAsync(new AuraFolderProperties { FullPath = "Mirror" });
            await workspace.CreateAura(new OverlayAuraProperties { Id = "pull", FullPath = Path.Combine("Raid", "Pull") });

            var mirror = await SyncThroughTheFolderNode(start, "Mirror", "Raid");
            using var folderEditor = (FolderEditorViewModel) start.Container.Resolve<IFolderEditorViewModel>();
            folderEditor.Folder = mirror.Folder;
            WaitFor(() => folderEditor.FolderSync?.PendingChanges?.IsEmpty == false);
            await ((CommandWrapper) folderEditor.AuraSyncEditor.ApplyCommand).ExecuteAsync(null);
            var pullPath = Path.Combine("Mirror", "Pull");
            WaitFor(() => workspace.TabListById.Items.Any(x => x.FullPath == pullPath));

            // The aura editor refuses an edit in the synced folder.
            using var editor = (AuraEditorViewModel) start.Container.Resolve<IAuraEditorOwner>();
            editor.Source = workspace.TabListById.Items.Single(x => x.FullPath == pullPath);
            Assert.False(editor.CanModifyItems);

            // Declining the removal of the locked, synced folder keeps its sync.
            var messages = (LorraLia.UI.MainWindow.Services.MessageBoxService) start.Container.Resolve<IMessageBoxService>();
            var removal = workspace.CloseTabAsync(mirror.Folder.Id);
            messages.MessageBox.CloseMessageBoxCommand.Execute(PoeShared.Dialogs.ViewModels.MessageBoxElement.No);
            await Assert.ThrowsAsync<InvalidOperationException>(() => removal);
            Assert.NotNull(folderEditor.FolderSync);

            await ((CommandWrapper) folderEditor.AuraSyncEditor.UnsyncCommand).ExecuteAsync(null);
            Assert.Null(folderEditor.FolderSync);
            Assert.Equal(AuraEditMode.None, mirror.Folder.EditMode);
        }

        [Fact]
        public async Task FolderSyncedToAShareLinkThroughItsNodeGetsTheSharedAuras()
        {
            using var hub = new EyeHub.HubStandIn();
            hub.Start();
            using var start = new ProgramStart(new IPoeEyeConfig[] { new PlusLoaderConfig { HubConnection = new HubConnectionInfo { Uri = hub.Uri, GrpcPort = hub.GrpcPort } } });
            var workspace = start.Container.Resolve<IEyeAuraWorkspace>();
            await workspace.CreateFolderAsync(new AuraFolderProperties { FullPath = "FromShare" });
            await workspace.CreateAura(new OverlayAuraProperties { Id = "pull", FullPath = Path.Combine("Raid", "Pull") });
            // Folder "Raid" shared as the export command hands it the folder's node, then removed here.
            var serializer = start.Container.Resolve<IAuraTreeConfigSerializer>();
            using var export = start.Container.Resolve<IFactory<ExportMessageBoxViewModel>>().Create();
            export.Content = serializer.DeserializeFromText(serializer.Serialize(start.Container.Resolve<IEyeTreeViewAdapter>().TreeViewItems.OfType<ReactiveFolderTreeItemViewModel>().Single(x => x.Name == "Raid")));
            await export.ShareCommand.ExecuteAsync(null);
            await workspace.CloseTabAsync(workspace.FoldersByPath.Lookup("Raid").Value.Id);

            var fromShare = await SyncThroughTheFolderNode(start, "FromShare", export.ContentUri);
            using var folderEditor = (FolderEditorViewModel) start.Container.Resolve<IFolderEditorViewModel>();
            folderEditor.Folder = fromShare.Folder;
            WaitFor(() => folderEditor.FolderSync?.PendingChanges?.IsEmpty == false);
            await ((CommandWrapper) folderEditor.AuraSyncEditor.ApplyCommand).ExecuteAsync(null);
            WaitFor(() => workspace.TabListById.Items.Any(x => x.FullPath == Path.Combine("FromShare", "Pull")));
            // In the folder that was synced: the share's own folder entry did not replace it.
            Assert.Same(fromShare.Folder, workspace.TabListById.Items.Single(x => x.FullPath == Path.Combine("FromShare", "Pull")).ParentFolder);
        }

        [Fact]
        public async Task FolderEditorShowsTheSyncOfTheSelectedFolder()
        {
            var folders = CreateFolders();
            using var workspace = CreateWorkspace(folders: folders);
            var source = await workspace.CreateFolderAsync(new AuraFolderProperties { Id = "source", FullPath = "Source" });
            var target = await workspace.CreateFolderAsync(new AuraFolderProperties { Id = "target", FullPath = "Target" });
            var subscriptions = new FolderSubscriptionFactory(new Clock(), workspace, null, null);
            var synchronizers = new Factory<AuraFolderSynchronizer, AuraFolderSyncProperties>(x => Sync(workspace, x, subscriptions));
            using var syncService = new LorraLia.UI.Sync.AuraSyncService(null, null, folders, synchronizers, new NoSavedSyncs(), null, Scheduler.Immediate);
            using var editor = new FolderEditorViewModel(syncService, new AuraFolderSyncEditor(syncService, workspace, null, null, null, null));
            var sync = syncService.AddSync(CloneOf(new LocalFolderAuraSubscriptionConfig { FolderPath = "Source" }));

            editor.Folder = target;
            Assert.Same(sync, editor.AuraSyncEditor.Source);
            editor.Folder = source;
            Assert.Null(editor.AuraSyncEditor.Source);
            editor.Folder = target;
            syncService.StopSync(target);
            Assert.Null(editor.FolderSync);
        }
    }
}
