/*
 * Keeps a workspace folder of auras and sub-folders in step with a folder subscription's tree
 * config. For a commit it builds a tree from the folder's current workspace items, adjusts its
 * paths and ids against the remote tree, and hands it to the subscription. Pending snapshots go
 * out through commitSubject, and the subscription's actual tree goes out through
 * resultTreeSubject. LoadConfig resolves property types that fail to deserialize.
 * SyncAttachedAuras applies a snapshot to the workspace in a fixed order: removals, then folders,
 * then auras.
 */
using System;
using System.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using BidirectionalMap;
using DynamicData;
using LorraLia.Shared;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Prism.Modularity;
using LorraLia.UI.Sync.Subscriptions;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.Services;
using PropertyBinder;

namespace LorraLia.UI.Sync
{
    internal sealed partial class AuraFolderSynchronizer : ConfigurableReactiveObjectWithProperties<AuraFolderSyncProperties>, FolderSyncState
    {
        private static readonly Binder<AuraFolderSynchronizer> Binder;
        private static readonly int LogCapacity;

        private readonly IEyeAuraWorkspace appContext;
        /// <summary>
        /// Forward direction maps a remote id to a local id; PrepareConfigForCommit reads it
        /// through Reverse to turn a local id back into its remote id.
        /// </summary>
        private readonly BiMap<string, string> auraIdMapping;
        /// <summary>
        /// Receives the subscription's actual tree each time RefreshActualConfig runs.
        /// </summary>
        private readonly ISubject<AuraTreeConfig> resultTreeSubject = new Subject<AuraTreeConfig>();
        /// <summary>
        /// Receives the PendingChanges snapshot when CommitPendingChanges finds it non-empty.
        /// </summary>
        private readonly ISubject<AuraTreeSnapshot> commitSubject = new Subject<AuraTreeSnapshot>();
        private readonly ISharedResourceLatch importExportLatch;

        private readonly CircularSourceList<string> log;
        private IFluentLog Log { get; }

        public IObservableList<string> SynchronizationLog => log;

        public IAuraFolderModel TargetFolder { get; }
        public IFolderSubscription Subscription { get; }
        /// <summary>
        /// Null and empty both mean there is nothing to commit.
        /// </summary>
        public AuraTreeSnapshot PendingChanges { get; private set; }
        public bool IsLocalClone => InitialProperties.IsLocalClone;
        public bool IsBusy { get; private set; }

        /// <summary>
        /// Rebuilt from the workspace on each call, with folder properties first and aura
        /// properties after, so it always reflects the folder's current contents.
        /// </summary>
        private AuraTreeConfig CreateInitialConfig()
        {
            var folderConfigs =  appContext.GetDirectories(TargetFolder.FullPath)
                .Select(x => x.Properties)
                .ToArray();
            var auraConfigs = appContext.GetAuras(TargetFolder.FullPath)
                .Select(x => x.Properties)
                .ToArray();
            return new AuraTreeConfig(folderConfigs.Concat<IAuraProperties>(auraConfigs));
        }

        /// <summary>
        /// An empty local tree is returned as is, skipping both rebasing steps. A null remote tree
        /// skips only the root rebase. The id rebase still runs for local clones.
        /// </summary>
        private AuraTreeConfig PrepareConfigForCommit(AuraTreeConfig remoteConfig)
        {
            var localConfig = CreateInitialConfig();
            if (localConfig.IsEmpty)
            {
                return localConfig;
            }

            if (remoteConfig != null)
            {
                var localRootPath = localConfig.CalculateRootPath();
                var remoteRootPath = remoteConfig.CalculateRootPath();
                // Rebasing runs only when the roots differ. For example, local root "A" and remote
                // root "B" hand both roots to the rebaser, which adjusts localConfig in place.
                if (localRootPath != remoteRootPath)
                {
                    AuraTreePathRebaser.RebaseTreePaths(localRootPath, remoteRootPath, localConfig);
                }
            }

            // Items with no entry in the mapping keep their local id. Each mapped item is rebased
            // from its local id to the remote id.
            if (IsLocalClone)
            {
                foreach (var item in localConfig.AllItems)
                {
                    if (auraIdMapping.Reverse.TryGetValue(item.Id, out var remoteId))
                    {
                        AuraTreePathRebaser.RebaseTreePathsWithLog(item.Id, remoteId, localConfig);
                    }
                }
            }

            return localConfig;
        }

        /// <summary>
        /// Returns silently when every type is known. Otherwise it logs the unknown type names and
        /// then throws ApplicationException listing them.
        /// </summary>
        private static void EnsureNoUnknownProperties(IFluentLog log, AuraTreeConfig treeConfig)
        {
            var unknownProperties = treeConfig.CalculateUnknownProperties();
            if (unknownProperties.IsEmpty())
            {
                return;
            }

            log.Warn("Some auras are unknown after the deserialization:\n" + unknownProperties.Select(x => x.TypeName).DumpToTable());
            throw new ApplicationException("Failed to resolve unknown auras:\n" + unknownProperties.Select(x => x.TypeName).DumpToTable());
        }

        /// <summary>
        /// A null tree yields AuraTreeConfig.Empty, and a tree with no unknown types comes back as
        /// the same instance. The recursive call passes throwIfUnknown as true, so nesting is at
        /// most two deep: the second pass either returns the tree or throws.
        /// </summary>
        private static async Task<AuraTreeConfig> LoadConfig(IFluentLog log, IAuraRepository auraRepository, IConfigSerializer configSerializer, AuraTreeConfig treeConfig, bool throwIfUnknown, CancellationToken cancellationToken)
        {
            if (treeConfig == null)
            {
                return AuraTreeConfig.Empty;
            }

            var unknownProperties = treeConfig.CalculateUnknownProperties();
            if (!unknownProperties.Any())
            {
                return treeConfig;
            }

            log.Warn($"Some config have unknown properties: {unknownProperties.Select(x => x.TypeName).DumpToTable()}");
            if (throwIfUnknown)
            {
                EnsureNoUnknownProperties(log, treeConfig);
            }

            // Unknown types are handled one at a time, and the loop cannot go on until the current
            // type's model type is available.
            foreach (var propertyMetadata in unknownProperties)
            {
                log.Debug(() => $"Unknown aura type {propertyMetadata.TypeName}");
                // If deserialization fails, ProxyAuraProperties wraps the raw metadata, so
                // WatchModelType still gets a value to work with.
                var unkProps = configSerializer.DeserializeOrDefault<IAuraProperties>(propertyMetadata, x => new ProxyAuraProperties(x));
                log.Debug(() => $"Trying to locate model type of {propertyMetadata.TypeName}");

                // ToTask completes when the observable completes, with its last value, or is
                // cancelled through the token. The resulting model type is only logged.
                var modelType = await auraRepository.WatchModelType(unkProps).ToTask(cancellationToken);
                log.Debug(() => $"Got model type {modelType}");
                log.Info("Restoring as overlay aura");
            }

            // A serialize and deserialize round trip lets types that are now registered resolve to
            // their real classes before the second check.
            var newConfig = configSerializer.Deserialize<AuraTreeConfig>(configSerializer.Serialize(treeConfig));
            return await LoadConfig(log, auraRepository, configSerializer, newConfig, true, cancellationToken);
        }

        private async Task CommitPendingChanges()
        {
            // PendingChanges is read once into a local, so every check and the push all use the
            // same snapshot.
            var pendingChanges = PendingChanges;
            if (pendingChanges == null || pendingChanges.IsEmpty)
            {
                Log.Info("There are no pending changes to commit");
                return;
            }

            Log.Info("Committing pending changes");
            // Subscribers to commitSubject do the actual commit, so this method only reports that
            // the snapshot was submitted.
            commitSubject.OnNext(pendingChanges);
            Log.Debug("Pending changes submitted");
        }

        private async Task RefreshActualConfig()
        {
            Log.Info("Refreshing actual config");
            // Pushes the subscription's current tree unchanged, without merging it with local
            // state.
            resultTreeSubject.OnNext(Subscription.ActualTreeConfig);
            Log.Debug("Applied actual config as remote config");
        }

        private async Task CommitCalculatedConfig()
        {
            Log.Info($"Committing target folder path, current path: {TargetFolder.FullPath}");
            // The editability check comes before the local tree is built, so a read-only folder
            // fails without touching the subscription.
            if (!Subscription.IsEditable)
            {
                throw new InvalidOperationException("Folder is not editable");
            }
            Log.Info($"Commit actual config of folder {TargetFolder.FullPath}");
            // The remote tree supplies the root path that the local tree is rebased onto.
            var configToApply = PrepareConfigForCommit(Subscription.ActualTreeConfig);
            Log.Info($"Actual config to apply: {configToApply}");
            await Subscription.CommitExactConfig(configToApply);
            Log.Info("Commit complete");
        }

        /// <summary>
        /// The pause token is a using declaration, so the workspace stays paused until the method
        /// exits, including when it exits by exception. Removals come first, so ids being dropped
        /// are closed before upserts look items up by path.
        /// </summary>
        public static async Task SyncAttachedAuras(IFluentLog log, IEyeAuraWorkspace appContext, AuraTreeSnapshot importExportData)
        {
            log.Debug(() => $"Importing config: {importExportData}");
            
            using var pauseToken = appContext.Pause();
            log.Info(() => "Starting merging remote configurations...");
            
            if (importExportData.FoldersToRemove.Any())
            {
                log.Debug(() => $"Removing attached folders {importExportData.FoldersToRemove.DumpToTable()}");
                foreach (var removedFolderId in importExportData.FoldersToRemove)
                {
                    // Ids with no matching folder are skipped without logging.
                    var existingFolder = appContext.FoldersById.Lookup(removedFolderId);
                    if (existingFolder.HasValue)
                    {
                        log.WithSuffix(removedFolderId).Info("Removing folder");
                        await appContext.CloseTabAsync(removedFolderId);
                        log.WithSuffix(removedFolderId).Info("Removed folder");
                    }
                }
            }

            if (importExportData.AurasToRemove.Any())
            {
                log.Debug(() => $"Removing attached auras {importExportData.AurasToRemove.DumpToTable()}");
                foreach (var attachedAuraId in importExportData.AurasToRemove)
                {
                    // Ids not found among the workspace auras are skipped, so removing twice does
                    // no harm.
                    if (appContext.AurasById.Lookup(attachedAuraId).HasValue)
                    {
                        log.WithSuffix(attachedAuraId).Info("Removing aura");
                        await appContext.RemoveAura(attachedAuraId);
                        log.WithSuffix(attachedAuraId).Info("Removed aura");
                    }
                }
            }

            // Folders are sorted by ascending depth of FullPath, so a shallower path such as "a"
            // is upserted before a deeper one such as "a/b".
            foreach (var folderProperties in importExportData.Folders
                         .OrderBy(x => x.FullPath.GetDepth()))
            {
                var folder = await UpsertFolder(log, appContext, folderProperties);
                log.WithSuffix(folderProperties.FullPath).Info("Folder upserted");
                // Properties are assigned even when UpsertFolder returned an existing instance, so
                // a reused folder still takes the incoming data.
                folder.Properties = folderProperties;
                log.WithSuffix(folderProperties.FullPath).Info("Folder data replaced");
            }

            // Auras come after all folders, so each aura's folder has already been upserted.
            foreach (var auraProperties in importExportData.Auras)
            {
                var auraInstance = await UpsertAura(log, appContext, auraProperties);
                log.WithSuffix(auraProperties.FullPath).Info("Aura upserted");
                auraInstance.Properties = auraProperties;
                log.WithSuffix(auraProperties.FullPath).Info("Aura data replaced");
            }

            log.Info(() => "Merging complete");

            // Matching is by path only. An aura at the same path with the same id is reused. A
            // different id at that path is removed and replaced; for example, id 1 at "X" against
            // incoming id 2 removes 1 and creates 2. An aura with the incoming id but at another
            // path is not matched here.
            async Task<IAuraViewModel> UpsertAura(IFluentLog log, IEyeAuraWorkspace appContext, OverlayAuraProperties auraProperties)
            {
                // The reassignment affects only this call's copy of the parameter, so the outer
                // log keeps no suffix.
                log = log.WithSuffix($"Aura '{auraProperties.FullPath}' (id {auraProperties.Id})");
                var existingAura = appContext.AurasByPath.Lookup(auraProperties.FullPath);
                if (existingAura.HasValue && existingAura.Value.Id == auraProperties.Id)
                {
                    log.Debug("Returning same instance");
                    return existingAura.Value;
                }

                if (existingAura.HasValue)
                {
                    log.Debug("Removing broken/colliding aura");
                    await appContext.RemoveAura(existingAura.Value.Id);
                }

                log.Debug("Creating new aura");
                var auraViewModel = await appContext.CreateAura(auraProperties);
                return auraViewModel;
            }

            // Mirrors UpsertAura for folders, but a colliding folder is removed by closing its tab
            // by id.
            async Task<IAuraFolderModel> UpsertFolder(IFluentLog log, IEyeAuraWorkspace appContext, AuraFolderProperties folderProperties)
            {
                log = log.WithSuffix($"Folder '{folderProperties.FullPath}' (id {folderProperties.Id})");
                var existingFolder = appContext.FoldersByPath.Lookup(folderProperties.FullPath);
                if (existingFolder.HasValue && existingFolder.Value.Id == folderProperties.Id)
                {
                    log.Debug("Returning same instance");
                    return existingFolder.Value;
                }

                if (existingFolder.HasValue)
                {
                    log.Debug($"Removing broken/colliding folder {existingFolder.Value.Id}");
                    await appContext.CloseTabAsync(existingFolder.Value.Id);
                }

                log.Debug("Creating new folder");
                var folderModel = await appContext.CreateFolderAsync(folderProperties);
                return folderModel;
            }
        }   
    }
}
