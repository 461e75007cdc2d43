/*
 * Pushes the aura folders and auras under a local folder to a folder subscription, and applies
 * change plans to the local tree. SynchronizeFolderAsync builds a tree config from the current
 * folder and aura properties under TargetFolder. It aligns that config's root path with the
 * subscription's ActualTreeConfig and, for local clones, remaps ids through pathIdMap, then hands
 * the result to Subscription.xfhjnjmmgt. ReadTreeConfigAsync resolves property types it does not
 * know by registering them with the repository and re-reading the config. ApplyImportExportAsync
 * runs a removal plan inside an appContext pause: folder removals, then aura removals, then folder
 * updates from shallowest to deepest, then aura updates.
 */
namespace LorraLia.UI.Sync;

using Core;
using Core.Models;
using Core.Services;
using LorraLia.Loader.Shared;
using PropertyBinder;
using Shared;
using Subscriptions;
using System.Threading;
using Humanizer;
using PoeShared.Modularity;
using PoeShared.Prism;
using PoeShared.Services;
using PoeShared.Scaffolding;
using Config = Prism.Modularity.AuraTreeConfig;
using PoeShared.Scaffolding.WPF;
using System;
using System.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using DynamicData;
using PoeShared.Logging;

internal sealed class AuraFolderSynchronizer : ConfigurableReactiveObjectWithProperties<AuraFolderSyncProperties>, IAuraFolderSynchronizer
{
    private static readonly Binder<AuraFolderSynchronizer> Binder = new();
    private static readonly int LogCapacity;

    private readonly AuraDependencies appContext;
    /// <summary>
    /// Two-way string map; PrepareTreeConfig looks up its Reverse side by item id to find the id to
    /// put back in the outgoing config.
    /// </summary>
    private readonly BidirectionalMap.BiMap<string, string> pathIdMap = new();
    private readonly ISubject<Config> treeConfigSink = new Subject<Config>();
    /// <summary>
    /// NotifyPendingChangesAsync emits the current PendingChanges plan here.
    /// </summary>
    private readonly ISubject<AuraRemovalPlan> pendingChangesSink = new Subject<AuraRemovalPlan>();
    private readonly ISharedResourceLatch busyLatch;

    /// <summary>
    /// Exposed read-only through SynchronizationLog as an IObservableList, so consumers can observe
    /// but not edit it.
    /// </summary>
    private readonly CircularSourceList<string> synchronizationLog = new();

    private readonly IFluentLog log;
    private readonly IAuraFolderModel targetFolder;
    private readonly FolderSubscription subscription;

    private IFluentLog Log => log;
    public IObservableList<string> SynchronizationLog => synchronizationLog;
    public IAuraFolderModel TargetFolder => targetFolder;
    public FolderSubscription Subscription => subscription;

    private AuraRemovalPlan pendingChanges;

    public AuraRemovalPlan PendingChanges
    {
        get => pendingChanges;
        // Assigning a value equal to the current one returns early and raises no PropertyChanged;
        // only this class can assign it.
        private set
        {
            if (pendingChanges == value)
            {
                return;
            }

            pendingChanges = value;
            RaisePropertyChanged(nameof(PendingChanges));
        }
    }

    /// <summary>
    /// Taken from InitialProperties; when true, PrepareTreeConfig also remaps item ids through
    /// pathIdMap.
    /// </summary>
    public bool IsLocalClone => InitialProperties.IsLocalClone;

    public bool IsBusy => isBusy;

    private bool isBusy;

    public async Task NotifyPendingChangesAsync()
    {
        // Reads the property once, so the null/empty check and the emitted plan refer to the same
        // object. A null or empty plan is only logged and nothing is emitted.
        var changes = PendingChanges;
        if (changes == null || changes.IsEmpty)
        {
            Log.Info(StringTable.GetString(18373));
            return;
        }

        Log.Info(StringTable.GetString(18403));
        pendingChangesSink.OnNext(changes);
        Log.Debug(StringTable.GetString(18428));
    }

    public async Task SynchronizeFolderAsync()
    {
        Log.Info(StringTable.GetString(17712) + TargetFolder.FullPath);
        // The subscription's ActualTreeConfig serves as the remote config whose root path the
        // local tree is rebased to.
        var treeConfig = PrepareTreeConfig(Subscription.ActualTreeConfig);
        Log.Info(StringTable.GetString(17748) + treeConfig);
        await Subscription.xfhjnjmmgt(treeConfig);
        Log.Info(StringTable.GetString(17769));
    }

    private Config GetCurrentTreeConfig()
    {
        var auras = appContext.GetAuras(TargetFolder.FullPath).Select(x => x.Properties).ToArray();
        var folders = appContext.GetDirectories(TargetFolder.FullPath).Select(x => x.Properties).ToArray();
        // Folders are concatenated ahead of auras, so folder entries come first in the resulting
        // config.
        return new Config(folders.Concat<IAuraProperties>(auras));
    }

    private Config PrepareTreeConfig(Config remoteConfig)
    {
        var result = GetCurrentTreeConfig();
        // An empty tree is returned as is, skipping both the root rebasing and the id remapping.
        if (result.IsEmpty)
        {
            return result;
        }

        // A null remote config skips rebasing. Otherwise RebaseTreePaths runs only when the two
        // computed root paths differ, with the local root passed before the remote one.
        if (remoteConfig != null)
        {
            var localRootPath = result.CalculateRootPath();
            var remoteRootPath = remoteConfig.CalculateRootPath();
            if (localRootPath != remoteRootPath)
            {
                AuraPathRebaser.RebaseTreePaths(localRootPath, remoteRootPath, result);
            }
        }

        if (IsLocalClone)
        {
            foreach (var item in result.AllItems)
            {
                // Items with no entry in the reverse map keep their id; only mapped ids are passed
                // to exveynrifo together with the mapped value.
                if (pathIdMap.Reverse.TryGetValue(item.Id, out var originalId))
                {
                    AuraPathRebaser.exveynrifo(item.Id, originalId, result);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Returns Config.Empty for null and returns the input unchanged when every property type is
    /// known. Otherwise it deserializes each unknown metadata entry, falling back to
    /// ProxyAuraProperties, and awaits WatchModelType for it. It then round-trips the config
    /// through the serializer and recurses with throwIfUnknown set to true. On that second pass any
    /// type still unknown makes EnsureNoUnknownProperties throw, so recursion goes at most one
    /// level deep.
    /// </summary>
    private static async Task<Config> ReadTreeConfigAsync(
        IFluentLog log,
        IAuraRepository auraRepository,
        IConfigSerializer configSerializer,
        Config treeConfig,
        bool throwIfUnknown,
        CancellationToken cancellationToken)
    {
        if (treeConfig == null)
        {
            return Config.Empty;
        }

        var unknownProperties = treeConfig.CalculateUnknownProperties();
        if (!unknownProperties.Any())
        {
            return treeConfig;
        }

        log.Warn(StringTable.GetString(17830) + unknownProperties.Select(x => x.TypeName).DumpToTable(StringTable.GetString(17882)));
        if (throwIfUnknown)
        {
            EnsureNoUnknownProperties(log, treeConfig);
        }

        foreach (var metadata in unknownProperties)
        {
            log.Debug(() => StringTable.GetString(17117) + metadata.TypeName);
            var properties = configSerializer.DeserializeOrDefault<IAuraProperties>(metadata, x => new ProxyAuraProperties(x));
            log.Debug(() => StringTable.GetString(16899) + metadata.TypeName + StringTable.GetString(16932));
            // The cancellation token only bounds this wait; each unknown type is awaited in turn
            // before the next is processed.
            await auraRepository.WatchModelType(properties).ToTask(cancellationToken);
            log.Info(StringTable.GetString(17885));
        }

        // Serializing and deserializing again lets the entries be read once more now that the new
        // types are being watched.
        var serialized = configSerializer.Serialize(treeConfig);
        var reloaded = configSerializer.Deserialize<Config>(serialized);
        return await ReadTreeConfigAsync(log, auraRepository, configSerializer, reloaded, true, cancellationToken);
    }

    private static async Task ApplyImportExportAsync(IFluentLog log, AuraDependencies appContext, AuraRemovalPlan importExportData)
    {
        // The using declaration keeps the pause active until the method exits, including when a
        // step throws.
        using var pause = appContext.Pause();

        log.Info(() => StringTable.GetString(17068));
        if (importExportData.FoldersToRemove.Any())
        {
            log.Debug(() => StringTable.GetString(17015) + importExportData.FoldersToRemove.DumpToTable(StringTable.GetString(16789)));
            foreach (var folderId in importExportData.FoldersToRemove)
            {
                // Ids with no matching folder are skipped, so duplicate or already-removed ids do
                // nothing.
                var existingFolder = appContext.FoldersById.Lookup(folderId);
                if (!existingFolder.HasValue)
                {
                    continue;
                }

                log.WithSuffix(folderId).Info(StringTable.GetString(17926));
                await appContext.sxblhcfkue(folderId);
                log.WithSuffix(folderId).Info(StringTable.GetString(17942));
            }
        }

        if (importExportData.AurasToRemove.Any())
        {
            log.Debug(() => StringTable.GetString(16792) + importExportData.AurasToRemove.DumpToTable(StringTable.GetString(16820)));
            foreach (var auraId in importExportData.AurasToRemove)
            {
                if (!appContext.AurasById.Lookup(auraId).HasValue)
                {
                    continue;
                }

                log.WithSuffix(auraId).Info(StringTable.GetString(17957));
                await appContext.sxblhcfkud(auraId);
                log.WithSuffix(auraId).Info(StringTable.GetString(17971));
            }
        }

        // Sorting ascending by PathUtils.GetDepth handles every shallower path before any deeper
        // one, and all folders are handled before any aura.
        foreach (var folderProperties in importExportData.Folders.OrderBy(x => PathUtils.GetDepth(x.FullPath)))
        {
            var folder = await GetOrCreateFolderAsync(log, appContext, folderProperties);
            log.WithSuffix(folderProperties.FullPath).Info(StringTable.GetString(17984));
            // Properties are assigned even when an existing folder was reused, so the plan's
            // values overwrite the local ones.
            folder.Properties = folderProperties;
            log.WithSuffix(folderProperties.FullPath).Info(StringTable.GetString(18011));
        }

        foreach (var auraProperties in importExportData.Auras)
        {
            var aura = await GetOrCreateAuraAsync(log, appContext, auraProperties);
            log.WithSuffix(auraProperties.FullPath).Info(StringTable.GetString(18037));
            aura.Properties = auraProperties;
            log.WithSuffix(auraProperties.FullPath).Info(StringTable.GetString(17806));
        }

        log.Info(() => StringTable.GetString(17093));
    }

    /// <summary>
    /// Reuses the folder at the same path only when its id also matches. If the path is held by a
    /// folder with a different id, that id is first passed to sxblhcfkue, the same call
    /// ApplyImportExportAsync uses for folder removals. In both that case and when no folder exists
    /// at the path, the result comes from sxblhcfkua.
    /// </summary>
    private static async Task<IAuraFolderModel> GetOrCreateFolderAsync(IFluentLog log, AuraDependencies appContext, AuraFolderProperties folderProperties)
    {
        log = log.WithSuffix(StringTable.GetString(18050) + folderProperties.FullPath + StringTable.GetString(18058) + folderProperties.Id + StringTable.GetString(18065));

        var existingFolder = appContext.FoldersByPath.Lookup(folderProperties.FullPath);
        if (existingFolder.HasValue && existingFolder.Value.Id == folderProperties.Id)
        {
            log.Debug(StringTable.GetString(18067));
            return existingFolder.Value;
        }

        if (existingFolder.HasValue)
        {
            log.Debug(StringTable.GetString(18089) + existingFolder.Value.Id);
            await appContext.sxblhcfkue(existingFolder.Value.Id);
        }

        log.Debug(StringTable.GetString(18136));
        return await appContext.sxblhcfkua(folderProperties);
    }

    /// <summary>
    /// Works like GetOrCreateFolderAsync but for auras: a path match with a different id is first
    /// passed to sxblhcfkud, and the result then comes from CreateAura.
    /// </summary>
    private static async Task<IAuraViewModel> GetOrCreateAuraAsync(IFluentLog log, AuraDependencies appContext, OverlayAuraProperties auraProperties)
    {
        log = log.WithSuffix(StringTable.GetString(18190) + auraProperties.FullPath + StringTable.GetString(18196) + auraProperties.Id + StringTable.GetString(18203));

        var existingAura = appContext.AurasByPath.Lookup(auraProperties.FullPath);
        if (existingAura.HasValue && existingAura.Value.Id == auraProperties.Id)
        {
            log.Debug(StringTable.GetString(18205));
            return existingAura.Value;
        }

        if (existingAura.HasValue)
        {
            log.Debug(StringTable.GetString(18225));
            await appContext.sxblhcfkud(existingAura.Value.Id);
        }

        log.Debug(StringTable.GetString(18262));
        return await appContext.CreateAura(auraProperties);
    }

    /// <summary>
    /// Recomputes the unknown types instead of trusting an earlier list, then logs them and throws
    /// ApplicationException with their type names.
    /// </summary>
    private static void EnsureNoUnknownProperties(IFluentLog log, Config treeConfig)
    {
        var unknownProperties = treeConfig.CalculateUnknownProperties();
        if (unknownProperties.IsEmpty())
        {
            return;
        }

        log.Warn(StringTable.GetString(23603) + unknownProperties.Select(x => x.TypeName).DumpToTable(StringTable.GetString(23655)));
        throw new ApplicationException(StringTable.GetString(23658) + unknownProperties.Select(x => x.TypeName).DumpToTable(StringTable.GetString(23655)));
    }
}
