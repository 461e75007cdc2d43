using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Shared;
using LorraLia.UI.Core.Services;
using PoeShared.Dialogs.Services;
using PoeShared.Modularity;
using PoeShared.Native;
using PoeShared.Prism;
using PoeShared.Logging;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Sync
{
    internal sealed class AuraSyncService : DisposableReactiveObject, IAuraSyncService
    {
        private static readonly IFluentLog log = typeof(AuraSyncService).PrepareLogger();

        private readonly IFactory<AuraSyncMessageBoxViewModel> messageBoxFactory;
        private readonly IMessageBoxService messageBoxService;
        private readonly AuraFolderService2 folderService;
        private readonly IFactory<AuraFolderSyncViewModel, AuraFolderSyncProperties> aurasyncviewmodelFactory;
        private readonly IConfigProvider<AuraSyncConfig> configProvider;
        private readonly IWindowViewController windowViewController;
        private readonly SourceCache<AuraFolderSyncViewModel, IAuraFolderModel> aurafoldersyncviewmodels;

        public AuraSyncService(
            IFactory<AuraSyncMessageBoxViewModel> messageBoxFactory,
            IMessageBoxService messageBoxService,
            AuraFolderService2 folderService,
            IFactory<AuraFolderSyncViewModel, AuraFolderSyncProperties> aurasyncviewmodelFactory,
            IConfigProvider<AuraSyncConfig> configProvider,
            IWindowViewController windowViewController)
        {
            this.messageBoxFactory = messageBoxFactory;
            this.messageBoxService = messageBoxService;
            this.folderService = folderService;
            this.aurasyncviewmodelFactory = aurasyncviewmodelFactory;
            this.configProvider = configProvider;
            this.windowViewController = windowViewController;
            // Entries are keyed by their TargetFolder, so adding a view model for a folder already
            // present replaces the earlier one rather than duplicating it.
            aurafoldersyncviewmodels = new SourceCache<AuraFolderSyncViewModel, IAuraFolderModel>(x => x.TargetFolder).DisposeWith(this);
            // Read-only projection of the cache; each view model is cast to FolderSyncState, so
            // consumers never get the mutable view model type.
            SyncByFolder = aurafoldersyncviewmodels.Connect().Transform(x => (FolderSyncState)x).AsObservableCache().DisposeWith(this);

            // Registered after the cache so that, when this object is disposed, the config is
            // saved from the live cache; DisposeWith order decides whether the items are still
            // readable at save time.
            Disposable
                .Create(SaveConfig)
                .DisposeWith(this);
        }

        public IObservableCache<FolderSyncState, IAuraFolderModel> SyncByFolder { get; }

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
