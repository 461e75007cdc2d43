/*
 * Keeps one folder synchronizer per aura folder model in a keyed cache. Callers create
 * synchronizers from sync properties, which are matched to a folder by path, and can watch the
 * synchronizer for a given folder. The same cache is also the source for the saved config, so only
 * the properties of cached synchronizers are written out.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Shared;
using LorraLia.UI.Core.Services;
using PoeShared.Dialogs.Services;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Native;
using PoeShared.Prism;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Sync;

internal sealed class AuraSyncService : DisposableReactiveObject, IAuraSyncService
{
    private static readonly IFluentLog Log = typeof(AuraSyncService).PrepareLogger();
    private readonly IFactory<AuraSyncMessageBoxViewModel> auraSyncMessageBoxFactory;
    private readonly IMessageBoxService messageBoxService;
    private readonly AuraFolderContext folderService;
    private readonly IFactory<AuraFolderSynchronizer, AuraFolderSyncProperties> syncFactory;
    private readonly IConfigProvider<AuraSyncConfig> configProvider;
    private readonly IWindowViewController windowViewController;
    /// <summary>
    /// Keyed by each synchronizer's TargetFolder, so the cache holds at most one entry per folder
    /// model.
    /// </summary>
    private readonly SourceCache<AuraFolderSynchronizer, IAuraFolderModel> needSyncCache = new(x => x.TargetFolder);
    public IObservableCache<IAuraFolderSynchronizer, IAuraFolderModel> SyncByFolder { get; }
        

    public IObservable<IAuraFolderSynchronizer> WatchFolderItems(IObservable<IAuraFolderModel> plausiblyAuraFolders)
    {
        // Non-null folders are routed to WatchFolderValue; a null folder yields a single null
        // synchronizer instead.
        return PoeShared.Scaffolding.ObservableExtensions.SwitchIf(plausiblyAuraFolders, folder => folder != null, WatchFolderValue, _ => Observable.Return((IAuraFolderSynchronizer) null));
    }

    public IObservable<IAuraFolderSynchronizer> WatchFolderValue(IAuraFolderModel foldertoSync)
    {
        return needSyncCache.WatchCurrentValue(foldertoSync);
    }

    public IAuraFolderSynchronizer GetOrCreateSyncItem(AuraFolderSyncProperties syncProperties)
    {
        IAuraFolderModel folder;
        // The path must resolve to a known folder model, because that model instance is the cache
        // key used below.
        if (!folderService.FoldersByPath.TryGetValue(syncProperties.TargetFolderPath, out folder))
        {
            throw new ApplicationException($"Could not find folder with a path '{syncProperties.TargetFolderPath}'");
        }

        AuraFolderSynchronizer? descriptor;
        // A second request for an already cached folder throws instead of replacing its
        // synchronizer.
        if (needSyncCache.TryGetValue(folder, out descriptor))
        {
           throw new InvalidOperationException($"DUPA {folder.FullPath} NEW {descriptor}");
        }
        else
        {
            Log.Info($"Saving sync properties for folder {syncProperties.TargetFolderPath}");        
        }

        var newValue = syncFactory.Create(syncProperties);
        // Adding to the cache is what makes the new synchronizer visible to WatchFolderValue
        // observers of that folder.
        needSyncCache.AddOrUpdate(newValue);
        return newValue;
    }

    private async Task ShowSyncDialog(IAuraFolderModel folder)
    {
        var syncMessageBoxViewModel = auraSyncMessageBoxFactory.Create();
        try
        {
            syncMessageBoxViewModel.Folder = folder;
            var syncOptionId = await messageBoxService.ShowDialog("Synchronize folder " + folder.FullPath, syncMessageBoxViewModel);
        }
        finally
        {
            // The finally block disposes the view model even when the dialog throws.
            syncMessageBoxViewModel?.Dispose();
        }
    }

    private void SaveConfig()
    {
        Log.Debug(FormatSaveMessage);
        var syncConfig = PrepareConfig();
        Log.Debug(() => "Serialized Sync Config");
        configProvider.Save(syncConfig);
        Log.Debug(() => "Saved Serialized Sync Config");
    }

    private AuraSyncConfig PrepareConfig()
    {
        var syncConfig = new AuraSyncConfig();
        // Takes a snapshot of every cached synchronizer's properties, so two cached folders give a
        // two-element SyncData and an empty cache gives an empty array.
        syncConfig.SyncData = needSyncCache.Items.Select(x => x.Properties).ToArray();
        return syncConfig;
    }

    private string FormatSaveMessage()
    {
        // The verbatim interpolated string keeps the line break before the item table.
        return @$"Serializing Sync Config
Items:{needSyncCache.Items.DumpToTable()}";
    }
}
