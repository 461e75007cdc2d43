/*
 * Keeps a workspace folder of auras in step with the tree delivered by a folder subscription, and
 * can push that folder's contents back through the same subscription. Each incoming tree goes into
 * parsedTreeSubject, where a pipeline deserializes and copies it, moves its paths under the target
 * folder, gives local ids to a local clone and diffs it against the folder's contents; the diff
 * becomes PendingChanges. ApplyPendingChanges feeds that diff into pendingChangesSubject, whose
 * pipeline removes, creates and updates folders and auras in the workspace. Both pipelines rent
 * the shared ioLatch while they run. clonedFromMap links source ids to local ids across pulls,
 * publishes and saves.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using BidirectionalMap;
using DynamicData;
using DynamicData.Kernel;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Prism.Modularity;
using LorraLia.UI.Sync.Subscriptions;
using Force.DeepCloner;
using JetBrains.Annotations;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Services;
using PropertyBinder;
using ReactiveUI;

namespace LorraLia.UI.Sync
{
    internal sealed partial class AuraFolderSynchronizer : ConfigurableReactiveObjectWithProperties<AuraFolderSyncProperties>, FolderSyncState
    {
        private static readonly Binder<AuraFolderSynchronizer> Binder = new Binder<AuraFolderSynchronizer>();

        private readonly IEyeAuraWorkspace appContext;
        /// <summary>
        /// Restored from MappingById in the constructor and written back in VisitSave, so a clone
        /// keeps the same local ids after the properties are saved and loaded again.
        /// </summary>
        private readonly BiMap<string, string> clonedFromMap;
        private readonly ISubject<AuraTreeConfig> parsedTreeSubject;
        private readonly ISubject<AuraTreeSnapshot> pendingChangesSubject;
        /// <summary>
        /// Rented for the whole of each pull and each apply run.
        /// </summary>
        private readonly SharedResourceLatch ioLatch;
        private readonly SourceList<string> synchronizationLog;
        private readonly IFluentLog log;
        private readonly IAuraFolderModel targetFolder;
        private readonly IFolderSubscription subscription;
        /// <summary>
        /// The diff from the latest finished pull; it becomes AuraTreeSnapshot.Empty when a pull
        /// fails.
        /// </summary>
        private AuraTreeSnapshot pendingChanges;
        private bool isBusy;

        public AuraFolderSynchronizer(
            AuraFolderSyncProperties syncProperties,
            IClock clock,
            IAuraRepository auraRepository,
            IConfigSerializer configSerializer,
            IUniqueIdGenerator idGenerator,
            ISyncChangesCalculator changesCalculator,
            IEyeAuraWorkspace appContext,
            IFactory<IFolderSubscription, AuraFolderSubscriptionConfig> subscriptionFactory) 
            : base(syncProperties)
        {
            this.appContext = appContext;
            // The target folder must already exist in the workspace; it is set read-only for the
            // synchronizer's lifetime, and the disposable added below returns it to AllowAll when
            // Anchors are disposed.
            targetFolder = appContext.FoldersByPath.Lookup(InitialProperties.TargetFolderPath).ValueOrDefault() ?? throw new ArgumentException($"Cannot find target folder model with path {syncProperties.TargetFolderPath}");
            targetFolder.EditMode = AuraEditMode.ReadOnly;
            subscription = subscriptionFactory.Create(syncProperties.SubscriptionConfig).AddTo(Anchors);
            log = typeof(AuraFolderSynchronizer).PrepareLogger().WithSuffix(() => TargetFolder != null ? TargetFolder.ToString() : syncProperties.TargetFolderPath);
            
            synchronizationLog = new SourceList<string>().AddTo(Anchors);
            ioLatch = new SharedResourceLatch();
            Anchors.Add(ioLatch);
            parsedTreeSubject = new Subject<AuraTreeConfig>();
            pendingChangesSubject = new Subject<AuraTreeSnapshot>();
            
            Log.Info($"Initialized successfully, properties: {InitialProperties}, clone: {InitialProperties.IsLocalClone}");
            
            clonedFromMap = new BiMap<string, string>();
            // Keys are the source ids and values the local ids cloned from them; duplicate keys or
            // values are not accepted by a bidirectional map.
            InitialProperties.MappingById.EmptyIfNull().ForEach(x => clonedFromMap.Add(x.Key, x.Value));

            Disposable.Create(() => TargetFolder.EditMode = AuraEditMode.AllowAll).AddTo(Anchors);
            
            // Switch disposes the previous inner run when a newer tree arrives, which cancels that
            // run's token and drops its result. Every exception becomes an Empty snapshot, because
            // an error passing through Switch would end this subscription and stop all later
            // pulls.
            parsedTreeSubject
                .Select(treeConfig => Observable.FromAsync(async cancellationToken =>
                {
                    try
                    {
                        using var mutex = ioLatch.Rent();
                        Log.Info("Pulling configuration\n" + treeConfig.ToTable("Tree"));
                        // The first pass tolerates unknown types. Deserialize can return the same
                        // object it was given, so DeepClone keeps the rebasing and id rewriting
                        // below from changing the tree the subscription holds.
                        var clonedTreeConfig = (await Deserialize(Log, auraRepository, configSerializer, treeConfig, false, cancellationToken)).DeepClone();
                        Log.Debug(() => "Cloned tree config");

                        var actualTreeConfig = PumpNeededProperties(Log, clonedTreeConfig, TargetFolder);
                        if (syncProperties.IsLocalClone)
                        {
                            // Only a local clone swaps source ids for its own ids, so the items it
                            // creates do not share ids with the source.
                            UpdateClonedFrom(Log, actualTreeConfig, idGenerator, clonedFromMap);
                        }

                        // The folder's contents are read only after the latch is rented, so the
                        // diff is taken against the state at that moment.
                        var currentTreeConfig = GetCurrentConfig();
                        var resolvedChanges = changesCalculator.CalculateChanges(currentTreeConfig, actualTreeConfig);
                        Log.Info(() => "Planned changes: " + resolvedChanges.ToFormattedString("\t"));
                        return resolvedChanges;
                    }
                    catch (Exception e)
                    {
                        Log.Error("Error occurred while cloning aura tree", e);
                        return AuraTreeSnapshot.Empty;
                    }
                }))
                .Switch()
                .Subscribe(x => PendingChanges = x)
                .AddTo(Anchors);
            
            // Each run applies one snapshot, and a newer snapshot cancels the running one through
            // Switch. The finally block returns a local clone's folder to read-only even when
            // PerformUpdates throws. For a folder that is not a clone, the edit mode stays
            // read-only while updates run.
            pendingChangesSubject
                .Select(changes => Observable.FromAsync(async cancellationToken =>
                {
                    try
                    {
                        using var token = ioLatch.Rent();
                        if (changes.IsEmpty)
                        {
                            Log.Info(() => "No pending changes to apply");
                            return;
                        }

                        try
                        {
                            if (syncProperties.IsLocalClone)
                            {
                                TargetFolder.EditMode = AuraEditMode.AllowAll;
                            }

                            Log.Info(() => "Starting applying changes process");
                            await PerformUpdates(Log, appContext, changes);
                            Log.Info(() => "Applying done");
                        }
                        finally
                        {
                            if (syncProperties.IsLocalClone)
                            {
                                TargetFolder.EditMode = AuraEditMode.ReadOnly;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error("Error occurred while applying sync pending changes", e);
                    }
                }))
                .Switch()
                .Subscribe()
                .AddTo(Anchors);

            // WhenAnyValue emits the current value on subscribing, so the first pull starts during
            // construction and every later change of ActualTreeConfig starts another.
            subscription.WhenAnyValue(x => x.ActualTreeConfig)
                .Subscribe(treeConfig =>
                {
                    Log.Info($"Actual tree config updated: {treeConfig}");
                    parsedTreeSubject.OnNext(treeConfig);
                })
                .AddTo(Anchors);
        }

        private IFluentLog Log => log;

        public IObservableList<string> SynchronizationLog => synchronizationLog;

        public IAuraFolderModel TargetFolder => targetFolder;

        public IFolderSubscription Subscription => subscription;

        public AuraTreeSnapshot PendingChanges
        {
            get => pendingChanges;
            // Only the pull pipeline sets this. Subscribers are notified only when a different
            // snapshot arrives.
            private set => this.RaiseAndSetIfChanged(ref pendingChanges, value);
        }

        public bool IsLocalClone => InitialProperties.IsLocalClone;

        public bool IsBusy
        {
            get => isBusy;
            private set => this.RaiseAndSetIfChanged(ref isBusy, value);
        }

        /// <summary>
        /// The snapshot is captured when the method is called. The task completes once the work is
        /// queued, not when the changes have been applied.
        /// </summary>
        public async Task ApplyPendingChanges()
        {
            var changes = PendingChanges;
            if (changes == null || changes.IsEmpty)
            {
                Log.Info("No pending changes to apply");
                return;
            }

            Log.Info("Triggering PendingChanges application");
            pendingChangesSubject.OnNext(changes);
            Log.Debug("PendingChanges application triggered");
        }

        /// <summary>
        /// Re-runs the pull with the subscription's current tree, even if that tree has not
        /// changed. The task returns as soon as the pull is queued.
        /// </summary>
        public async Task RecalculateActualTreeConfig()
        {
            Log.Info("Recalculating actual tree config");
            parsedTreeSubject.OnNext(Subscription.ActualTreeConfig);
            Log.Debug("Actual tree config recalculation requested");
        }

        /// <summary>
        /// Sends the local folder back the other way: CloneTreeConfig builds it in source paths and
        /// ids, and the task completes once the subscription has saved it.
        /// </summary>
        public async Task PublishChanges()
        {
            Log.Info("Trying to apply changes of " + TargetFolder.FullPath);
            var treeConfig = CloneTreeConfig(Subscription.ActualTreeConfig);
            Log.Info($"Cloned tree config: {treeConfig}");
            await Subscription.SaveTree(treeConfig);
            Log.Info("Changes are applied");
        }

        protected override void VisitSave(AuraFolderSyncProperties target)
        {
            target.TargetFolderPath = TargetFolder.FullPath;
            target.IsLocalClone = IsLocalClone;
            target.SubscriptionConfig = Subscription.Properties;
            // Saving the whole map here is what lets the constructor rebuild it later.
            target.MappingById = clonedFromMap.ToDictionary(x => x.Key, x => x.Value);
        }

        /// <summary>
        /// Moves the source's tree under the target folder, so the calculated changes compare items
        /// at the paths they take there. A shared folder's own entry lands on the target folder,
        /// which stands for it, so it is left out.
        /// </summary>
        private static AuraTreeConfig PumpNeededProperties(IFluentLog log, AuraTreeConfig treeConfig, IAuraFolderModel targetFolder)
        {
            // Only a tree with items has a root path to move from; an empty tree passes straight
            // to the folder filter.
            if (!treeConfig.IsEmpty)
            {
                AuraTreePathUpdater.RebaseAuraTreePaths(treeConfig.CalculateRootPath(), targetFolder.FullPath, treeConfig);
            }

            // The record copy keeps every other member and treats null Folders as empty.
            return treeConfig with { Folders = treeConfig.Folders.EmptyIfNull().Where(x => x.FullPath != targetFolder.FullPath).ToArray() };
        }

        /// <summary>
        /// Gives each source item its local id: the one recorded for its source id, or a new one that
        /// is then recorded, so a clone keeps the same ids from one pull to the next.
        /// </summary>
        private static void UpdateClonedFrom(IFluentLog log, AuraTreeConfig treeConfig, IUniqueIdGenerator idGenerator, BiMap<string, string> clonedFromMap)
        {
            // The ids are copied to an array first, because RebaseAuraTreePathsQuietly rewrites
            // ids inside the same tree while the loop runs. For example, on the first pull source
            // id "a" gets a new id from the generator, which is then recorded; on every later pull
            // "a" finds that record and gets the same local id again.
            foreach (var sourceId in treeConfig.AllItems.Select(x => x.Id).ToArray())
            {
                if (!clonedFromMap.Forward.TryGetValue(sourceId, out var localId))
                {
                    localId = idGenerator.Next();
                    clonedFromMap.Add(sourceId, localId);
                }

                AuraTreePathUpdater.RebaseAuraTreePathsQuietly(sourceId, localId, treeConfig);
            }
        }

        private AuraTreeConfig GetCurrentConfig()
        {
            // Workspace folders and auras under the target folder, with folders placed before
            // auras in the resulting tree.
            var storedAuras = appContext.GetAuras(TargetFolder.FullPath).Select(x => x.Properties).ToArray();
            var storedFolders = appContext.GetDirectories(TargetFolder.FullPath).Select(x => x.Properties).ToArray();
            return new AuraTreeConfig(storedFolders.Concat<IAuraProperties>(storedAuras));
        }
        
        private AuraTreeConfig CloneTreeConfig(AuraTreeConfig config)
        {
            // Undoes the pull mapping on the folder's current contents. An empty folder is
            // returned as it is. Without a source tree there is no root to move to, so paths stay
            // local.
            var treeConfig = GetCurrentConfig();
            if (treeConfig.IsEmpty)
            {
                return treeConfig;
            }

            if (config != null)
            {
                var rootPath = treeConfig.CalculateRootPath();
                var sourceRootPath = config.CalculateRootPath();
                if (rootPath != sourceRootPath)
                {
                    // Moves local paths back under the source's root so the saved tree lines up
                    // with the source layout.
                    AuraTreePathUpdater.RebaseAuraTreePaths(rootPath, sourceRootPath, treeConfig);
                }
            }

            if (IsLocalClone)
            {
                foreach (var aura in treeConfig.AllItems)
                {
                    // Items made locally have no entry in the reverse map and keep their local id;
                    // items with an entry get their source id back.
                    if (!clonedFromMap.Reverse.TryGetValue(aura.Id, out var clonedFrom))
                    {
                        continue;
                    }
                    AuraTreePathUpdater.RebaseAuraTreePathsQuietly(aura.Id, clonedFrom, treeConfig);
                }
            }
            
            return treeConfig;
        }
        
        private static void CheckForUnexpectedProperties(IFluentLog log, [NotNull] AuraTreeConfig treeConfig)
        {
            // Returns quietly when every type is known; otherwise it logs and throws
            // ApplicationException.
            var unknownProperties = treeConfig.CalculateUnknownProperties();
            if (unknownProperties.IsEmpty())
            {
                return;
            }
            log.Warn($"Plugin is updated in the target folder, but not updated here. " +
                     $"Need to stop. Unknown properties: {unknownProperties.Select(x => $"{x.TypeName}").DumpToTable("Type")}");
            throw new ApplicationException($"Unknown properties: {unknownProperties.Select(x => $"{x.TypeName}").DumpToTable("Type")}");
        }

        private static async Task<AuraTreeConfig> Deserialize([NotNull] IFluentLog log, IAuraRepository auraRepository, IConfigSerializer configSerializer, [CanBeNull] AuraTreeConfig treeConfig, bool throwIfUnknown, CancellationToken cancellationToken)
        {
            // A null tree counts as empty, and a tree with no unknown types is returned without
            // changes.
            if (treeConfig == null)
            {
                return AuraTreeConfig.Empty;
            }
            
            var unknownProperties = treeConfig.CalculateUnknownProperties();
            if (!unknownProperties.Any())
            {
                return treeConfig;
            }

            log.Warn($"Found unknown properties inside the config: {unknownProperties.Select(x => $"{x.TypeName}").DumpToTable("Type")}");
            // Only the second pass throws: any types still unknown after waiting end the pull, and
            // the pull pipeline turns that into an Empty snapshot.
            if (throwIfUnknown)
            {
                CheckForUnexpectedProperties(log, treeConfig);
            }
            foreach (var propertiesType in unknownProperties)
            {
                log.Debug(() =>  $"Unknown `WantedType`: {propertiesType.TypeName}");
                // An entry whose type cannot be loaded is wrapped in ProxyAuraProperties so the
                // repository can be asked about it.
                var deserializedProperties = configSerializer.DeserializeOrDefault<IAuraProperties>(propertiesType, properties => new ProxyAuraProperties(properties));
                log.Debug(() => $"Waiting for property model update after a plugin activation: {propertiesType.TypeName}");
                // Waits until the repository reports a model type for these properties; cancelling
                // the pull through Switch ends this wait.
                var modelType = await auraRepository.WatchModelType(deserializedProperties)
                    .ToTask(cancellationToken);
                log.Debug(() => $"Loaded modelType {modelType.Name}");
                log.Info("Trying to find a suitable plugin...");
            }
            
            // A serialize and deserialize round trip parses the entries again now that their types
            // may be loaded. The second call passes throwIfUnknown as true, so recursion goes at
            // most one level deep.
            var json = configSerializer.Serialize(treeConfig);
            var actualTreeConfig = configSerializer.Deserialize<AuraTreeConfig>(json);
            return await Deserialize(log, auraRepository, configSerializer, actualTreeConfig, true, cancellationToken);
        }
        
        private static async Task<IAuraFolderModel> SynchronizeFolderProperties([NotNull] IFluentLog log, [NotNull] IEyeAuraWorkspace appContext, [NotNull] AuraFolderProperties folderProperties)
        {
            log = log.WithSuffix($"Folder {folderProperties.FullPath} ({folderProperties.Id})");
            // If the path is free, a new folder is created. If the folder at that path has the
            // same id, it is reused. If it has a different id, that folder is closed first and a
            // new one created. For example, an incoming id 2 at a path held by id 1 closes 1 and
            // creates 2.
            var folderModel = appContext.FoldersByPath.Lookup(folderProperties.FullPath);
            if (folderModel.HasValue && folderModel.Value.Id == folderProperties.Id)
            {
                log.Debug("Found existing folder model with the same Id, reusing it");
                return folderModel.Value;
            }
            
            if (folderModel.HasValue)
            {
                log.Debug("Found existing folder model, removing " + folderModel.Value.Id);
                await appContext.CloseTabAsync(folderModel.Value.Id);
            }
            
            log.Debug("Creating new aura folder");
            return await appContext.CreateFolderAsync(folderProperties);
        }
        
        private static async Task<IAuraViewModel> SynchronizeAuraProperties([NotNull] IFluentLog log, [NotNull] IEyeAuraWorkspace appContext, [NotNull] OverlayAuraProperties auraProperties)
        {
            log = log.WithSuffix($"Aura {auraProperties.FullPath} ({auraProperties.Id})");
            // Follows the same three cases as for folders: reuse on the same id, close then create
            // on a different id, create when the path is free.
            var auraModel = appContext.AurasByPath.Lookup(auraProperties.FullPath);
            if (auraModel.HasValue && auraModel.Value.Id == auraProperties.Id)
            {
                log.Debug("Found existing aura model with the same Id, reusing it");
                return auraModel.Value;
            }
            
            if (auraModel.HasValue)
            {
                log.Debug("Found existing aura model, removing");
                await appContext.CloseTabAsync(auraModel.Value.Id);
            }
            
            log.Debug("Creating new aura in the target folder");
            return await appContext.CreateAura(auraProperties);
        }

        private static async Task PerformUpdates(
            [NotNull] IFluentLog log,
            [NotNull] IEyeAuraWorkspace appContext,
            [NotNull] AuraTreeSnapshot importExportData)
        {
            // Steps run in a fixed order under one pause: removals first, then folders, then
            // auras. Removing first frees paths before items are created there.
            log.Debug(() => $"Explicitly updating changes not detected by ObservableCollection: {importExportData}");
            // Disposed at the end of the method, on success or exception, which ends the pause.
            using var pause = appContext.Pause();
            log.Info(() => "Removing obsoleted items");
            if (importExportData.FoldersToRemove.Any())
            {
                log.Debug(() => $"Folders to remove: {importExportData.FoldersToRemove.DumpToTable("Id")}");
                foreach (var idToDelete in importExportData.FoldersToRemove)
                {
                    // Ids already gone from the workspace are skipped, so removing an item twice
                    // is harmless.
                    var item = appContext.FoldersById.Lookup(idToDelete);
                    if (!item.HasValue)
                    {
                        continue;
                    }
                    log.WithSuffix(idToDelete).Info("Obsoleted by TargetFolder is detected");
                    await appContext.CloseTabAsync(idToDelete);
                    log.WithSuffix(idToDelete).Info("Obsoleted by TargetFolder is removed");
                }
            }

            if (importExportData.AurasToRemove.Any())
            {
                log.Debug(() => $"Auras to remove: {importExportData.AurasToRemove.DumpToTable("Id")}");
                foreach (var itemToDelete in importExportData.AurasToRemove)
                {
                    var item = appContext.AurasById.Lookup(itemToDelete);
                    if (!item.HasValue)
                    {
                        continue;
                    }
                    log.WithSuffix(itemToDelete).Info("Obsoleted by TargetFolder is detected");
                    await appContext.CloseTabAsync(itemToDelete);
                    log.WithSuffix(itemToDelete).Info("Obsoleted by TargetFolder is removed");
                }
            }

            // Folders are ordered by path depth so a parent exists before any folder nested in it.
            foreach (var folderProperties in importExportData.Folders.OrderBy(x => PathUtils.GetDepth(x.FullPath)))
            {
                var folderModel = await SynchronizeFolderProperties(log, appContext, folderProperties);
                log.WithSuffix(folderProperties.FullPath).Info("_UPDATING_ FolderModel");
                // Properties are assigned even to a reused or newly created model, so the incoming
                // values are what remain afterwards.
                folderModel.Properties = folderProperties;
                log.WithSuffix(folderProperties.FullPath).Info("_DONE_ FolderModel");
            }

            // Auras come after all folders so each one's folder already exists when it is created.
            foreach (var auraProperties in importExportData.Auras)
            {
                var model = await SynchronizeAuraProperties(log, appContext, auraProperties);
                log.WithSuffix(auraProperties.FullPath).Info("_UPDATING_ AuraModel");
                model.Properties = auraProperties;
                log.WithSuffix(auraProperties.FullPath).Info("_DONE_ AuraModel");
            }

            log.Info(() => "Complete applying changes");
        }
    }
}
