using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Binding;
using DynamicData.Kernel;
using LorraLia.Shared;
using LorraLia.UI.Core.Services;
using PoeShared.Dialogs.Services;
using PoeShared.Modularity;
using PoeShared.Native;
using PoeShared.Prism;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using Unity;

namespace LorraLia.UI.Sync
{
    internal sealed class AuraSyncService : DisposableReactiveObject, IAuraSyncService
    {
        private static readonly IFluentLog log = typeof(AuraSyncService).PrepareLogger();

        private readonly IFactory<AuraSyncMessageBoxViewModel> messageBoxFactory;
        private readonly IMessageBoxService messageBoxService;
        private readonly IAuraFolderService folderService;
        private readonly IFactory<AuraFolderSynchronizer, AuraFolderSyncProperties> aurasyncviewmodelFactory;
        private readonly IConfigProvider<AuraSyncConfig> configProvider;
        private readonly IWindowViewController windowViewController;
        private readonly SourceCache<AuraFolderSynchronizer, IAuraFolderModel> aurafoldersyncviewmodels;

        public AuraSyncService(
            IFactory<AuraSyncMessageBoxViewModel> messageBoxFactory,
            IMessageBoxService messageBoxService,
            IAuraFolderService folderService,
            IFactory<AuraFolderSynchronizer, AuraFolderSyncProperties> aurasyncviewmodelFactory,
            IConfigProvider<AuraSyncConfig> configProvider,
            IWindowViewController windowViewController,
            [Dependency("UiScheduler")] IScheduler uiScheduler)
        {
            this.messageBoxFactory = messageBoxFactory;
            this.messageBoxService = messageBoxService;
            this.folderService = folderService;
            this.aurasyncviewmodelFactory = aurasyncviewmodelFactory;
            this.configProvider = configProvider;
            this.windowViewController = windowViewController;
            // Entries are keyed by their TargetFolder, so adding a view model for a folder already
            // present replaces the earlier one rather than duplicating it.
            aurafoldersyncviewmodels = new SourceCache<AuraFolderSynchronizer, IAuraFolderModel>(x => x.TargetFolder).AddTo(Anchors);
            // Read-only projection of the cache; each view model is cast to FolderSyncState, so
            // consumers never get the mutable view model type.
            SyncByFolder = aurafoldersyncviewmodels.Connect().Transform(x => (FolderSyncState)x).AsObservableCache().AddTo(Anchors);

            // Registered after the cache so that, when this object is disposed, the config is
            // saved from the live cache; the order of Anchors decides whether the items are still
            // readable at save time.
            Disposable
                .Create(SaveConfig)
                .AddTo(Anchors);

            // The saved syncs are restored once the services that build a synchronizer (the
            // workspace among them) are made, so not from within this constructor.
            uiScheduler.Schedule(LoadSyncs).AddTo(Anchors);
        }

        public IObservableCache<FolderSyncState, IAuraFolderModel> SyncByFolder { get; }

        /// <summary>
        /// Makes the synchronizer of a folder from its settings; the folder must exist and must not be
        /// synced yet.
        /// </summary>
        public FolderSyncState AddSync(AuraFolderSyncProperties properties)
        {
            if (!folderService.FoldersByPath.TryGetValue(properties.TargetFolderPath, out var folder))
            {
                throw new ApplicationException($"Could not find folder with a path '{properties.TargetFolderPath}'");
            }

            if (aurafoldersyncviewmodels.TryGetValue(folder, out var existingSync))
            {
                throw new InvalidOperationException($"Sync already exists for {folder.FullPath}: {existingSync}");
            }

            log.Info($"Creating new folder sync for {properties.TargetFolderPath}");
            var result = aurasyncviewmodelFactory.Create(properties);
            aurafoldersyncviewmodels.AddOrUpdate(result);
            return result;
        }

        /// <summary>
        /// Detaches the folder from its source; the synchronizer is disposed after it leaves the
        /// cache, so watchers see the removal first.
        /// </summary>
        public void StopSync(IAuraFolderModel folder)
        {
            log.Info($"Removing sync folder {folder}");
            var data = aurafoldersyncviewmodels.Lookup(folder).ValueOrThrow(() => new ArgumentException("Failed to find sync subscription for " + folder.FullPath));
            aurafoldersyncviewmodels.Remove(folder);
            data.Dispose();
            log.Info("Removed folder sync after disposal");
        }

        /// <summary>
        /// Asks for the source of the folder (a folder path, a share link or a tree's text) and links
        /// the folder to it.
        /// </summary>
        public void UpdateFolderSync(IAuraFolderModel folder)
        {
            ShowSyncDialog(folder).ContinueWith(x => log.Error($"Failed to show the sync dialog of {folder}", x.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Loads the source's latest tree and applies what it changes in the folder.
        /// </summary>
        public async Task DownloadAuraSync(IAuraFolderModel folder)
        {
            var sync = aurafoldersyncviewmodels.Lookup(folder).ValueOrThrow(() => new ArgumentException("Failed to find sync subscription for " + folder.FullPath));
            await sync.Subscription.RefreshTree();
            await sync.ApplyPendingChanges();
        }

        /// <summary>
        /// Restores the saved syncs whose settings are complete; one whose folder or source is gone
        /// is logged and left out.
        /// </summary>
        private void LoadSyncs()
        {
            foreach (var properties in configProvider.ActualConfig.SyncData.EmptyIfNull().Where(x => x.IsValid))
            {
                try
                {
                    AddSync(properties);
                }
                catch (Exception e)
                {
                    log.Warn($"Failed to restore the sync of {properties.TargetFolderPath}", e);
                }
            }
        }

        private async Task ShowSyncDialog(IAuraFolderModel folder)
        {
            using var messageBox = messageBoxFactory.Create();
            messageBox.Folder = folder;
            await messageBoxService.ShowDialog("Synchronize folder " + folder.FullPath, messageBox);
        }

        public IObservable<FolderSyncState> WatchFolderSyncs(IObservable<IAuraFolderModel> folderObs)
        {
            // A null folder yields a single null state instead of a subscription, and each new
            // folder switches away from the previous folder's stream.
            return folderObs.SwitchIf(x => x != null, WatchFolderSync, x => Observable.Return<FolderSyncState>(null));
        }

        public IObservable<FolderSyncState> WatchFolderSync(IAuraFolderModel folder)
        {
            return aurafoldersyncviewmodels.WatchCurrentValue(folder);
        }

        public async Task RemoveFolder(IAuraFolderModel folder)
        {
            using var messageBox = messageBoxFactory.Create();
            messageBox.Folder = folder;

            // The dialog owns the decision; this method only supplies the folder and shows it. The
            // message box is disposed once the dialog task completes.
            await messageBoxService.ShowDialog($"Remove aura folder from LorraLia?\n{folder.FullPath}", messageBox);
        }

        private void SaveConfig()
        {
            log.Debug(() => DumpState());
            var config = PrepareSyncConfig();
            log.Debug(() => "Saving AuraSyncConfig");
            configProvider.Save(config);
            log.Debug(() => "State saved");
        }

        private string DumpState()
        {
            return $"AuraSyncService state saving:\n{aurafoldersyncviewmodels.Items.DumpToTable()}";
        }
        
        private AuraSyncConfig PrepareSyncConfig()
        {
            var actualSyncConfig = new AuraSyncConfig();
            // Snapshot of current properties at save time; an empty cache saves an empty SyncData
            // array.
            actualSyncConfig.SyncData = aurafoldersyncviewmodels.Items.Select(x => x.Properties).ToArray();
            return actualSyncConfig;
        }
    }
}
