/*
 * Keeps one synchronizer per aura folder in a cache keyed by the folder model and exposes its
 * state to observers. AddFolderSync resolves the target path through the folder service, builds a
 * synchronizer from the given properties with the factory, and caches it. RemoveFolderSync takes
 * it out of the cache and disposes it. The watch methods read the cache's current value for a
 * folder, and PrepareConfig turns the cached synchronizers back into a config for the config
 * provider.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using DynamicData;
using LorraLia.Shared;
using LorraLia.UI.Core.Services;
using PoeShared.Dialogs.Services;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Native;
using PoeShared.Prism;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Sync
{
    internal sealed class AuraFolderSyncService : DisposableReactiveObject, AuraSyncService
    {
        private static readonly IFluentLog Log = typeof(AuraFolderSyncService).PrepareLogger();
        private readonly IFactory<AuraSyncMessageBoxViewModel> syncMessageBoxFactory;
        private readonly IMessageBoxService messageBoxService;
        private readonly IAuraFolderService auraFolderService;
        private readonly IFactory<AuraFolderSynchronizer, AuraFolderSyncProperties> synchronizerFactory;
        private readonly IConfigProvider<AuraSyncConfig> configProvider;
        private readonly IWindowViewController viewController;
        /// <summary>
        /// Entries come in through AddFolderSync and leave through RemoveFolderSync, which also
        /// disposes them.
        /// </summary>
        private readonly SourceCache<AuraFolderSynchronizer, IAuraFolderModel> syncByFolderSource;
        public IObservableCache<FolderSyncState, IAuraFolderModel> SyncByFolder { get; }

        public void RemoveFolderSync(IAuraFolderModel folder)
        {
            Log.Info($@"Removing sync folder {folder}");
            // An unknown folder throws rather than being ignored. Disposal runs only after the
            // entry has left the cache, so cache watchers see the removal before the synchronizer
            // is torn down.
            if (!syncByFolderSource.TryRemove(folder, out var data))
            {
                throw new ArgumentException(@"Failed to find sync subscription for " + folder.FullPath);
            }
            Log.Info($@"Removed folder sync {data}");
            data.Dispose();
            Log.Info(@"Removed folder sync after disposal");
        }

        public IObservable<FolderSyncState> ObserveFolderSync(IObservable<IAuraFolderModel> folderSource)
        {
            IObservable<IAuraFolderModel> a=folderSource;
            // Each newly emitted folder replaces the previous subscription. A null folder gives a
            // single null state instead of calling WatchFolderSync with null.
            return a.SwitchIf(x => x != null, WatchFolderSync, x => Observable.Return<FolderSyncState>(null));
        }

        public IObservable<FolderSyncState> WatchFolderSync(IAuraFolderModel folder)
        {
            return syncByFolderSource.WatchCurrentValue(folder);
        }

        public FolderSyncState AddFolderSync(AuraFolderSyncProperties properties)
        {
            // The folder must already be known to the folder service under exactly this path, or
            // ApplicationException is thrown.
            if (!auraFolderService.FoldersByPath.TryGetValue(properties.TargetFolderPath, out var folder))
            {
                throw new ApplicationException(@"Failed to find folder by path " + properties.TargetFolderPath + @"");
            }
            // Only one synchronizer is allowed per folder, so a second add throws and names the
            // existing one.
            if (!syncByFolderSource.TryGetValue(folder, out var existingSync))
            {
                Log.Info(@"Creting new folder sync for " + properties.TargetFolderPath + @"");
                // The synchronizer itself is cached and returned as the folder's state.
                var result=synchronizerFactory.Create(properties);
                syncByFolderSource.AddOrUpdate(result);
                return result;
            }
            throw new InvalidOperationException($@"Sync already exists for {folder.FullPath}: {existingSync}");
        }

        private void SaveConfig()
        {
            Log.Debug(() => @"Current folder sync properties:" + "\n\t" + syncByFolderSource.Items.DumpToTable());
            var config=PrepareConfig();
            Log.Debug(() => @"Saving aura sync config");
            configProvider.Save(config);
            Log.Debug(() => @"Saved aura sync config");
        }

        private AuraSyncConfig PrepareConfig()
        {
            AuraSyncConfig a=new AuraSyncConfig();
            // Only each synchronizer's properties are persisted, in the order the cache enumerates
            // them.
            a.SyncData=syncByFolderSource.Items.Select(x => x.Properties).ToArray();
            return a;
        }
    }
}
