/*
 * Backs a message box where the user enters text to start syncing the dialog's Folder from another
 * source. SyncCommand first stops any sync already on Folder, then reads Content in order: a path
 * of a folder already in the workspace, then an absolute URI treated as a share, then serialized
 * aura tree text. Each branch adds the sync through AuraSyncService, refreshes its subscription
 * tree, recalculates the tree config unless the sync is a local clone, and closes the dialog with
 * Folder as the result. Folder must be set before SyncCommand runs, since each branch looks it up
 * and reads its FullPath.
 */
using System;
using System.Linq;
using LorraLia.Shared;
using LorraLia.UI.Prism.Modularity;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using DynamicData;
using DynamicData.Kernel;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Sync.Subscriptions;
using PoeShared.Dialogs.Services;
using PoeShared.Dialogs.ViewModels;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI;
using PropertyBinder;
using ReactiveUI;

namespace LorraLia.UI.Sync
{
    internal sealed class AuraSyncMessageBoxViewModel : DisposableReactiveObjectWithLogger, IMessageBoxViewModel<IAuraFolderModel>
    {
        /// <summary>
        /// One Binder serves all instances; each instance attaches itself and adds the attachment
        /// to its own Anchors.
        /// </summary>
        private static readonly Binder<AuraSyncMessageBoxViewModel> Binder = new();

        private readonly AuraSyncService syncService;
        private readonly IEyeAuraWorkspace sharedContext;
        private readonly IAuraTreeConfigSerializer auraSerializer;

        private IAuraFolderModel folder;
        private FolderSyncState folderSync;

        public AuraSyncMessageBoxViewModel(
            AuraSyncService syncService, 
            IEyeAuraWorkspace sharedContext,
            IAuraTreeConfigSerializer auraSerializer,
            IMessageBoxService messageBoxService)
        {
            this.syncService = syncService;
            this.sharedContext = sharedContext;
            this.auraSerializer = auraSerializer;
            // The lambda ignores the folder it receives and only calls CloseDialog on the message
            // box service.
            CloseController = new ParameterizedCloseController<IMessageBoxService, IAuraFolderModel>(messageBoxService, _ => messageBoxService.CloseDialog());

            Binder.Attach(this).AddTo(Anchors);

            // Enabled only while CloseController is non-null; the null check inside repeats that
            // guard at the moment the command runs.
            CloseCommand = CommandWrapper.Create(() =>
            {
                var closeController = CloseController;
                if (closeController == null)
                {
                    return;
                }

                closeController.Close(Folder);
            }, this.WhenAnyValue(x => x.CloseController).Select(x => x != null));
            // Enabled only while Content is non-empty. The branches below are tried in order and
            // each returns after closing, so at most one sync is added per run.
            SyncCommand = CommandWrapper.Create(async () =>
            {
                // Any existing sync for this folder is stopped before a new one is added for the
                // same target path.
                if (syncService.SyncByFolder.TryGetValue(Folder, out var sync))
                {
                    Log.Info(() => $"Previous sync {sync} Will be updated");
                    syncService.StopSync(Folder);
                }

                // Checked before the URI branch because an absolute local path such as C:\Auras
                // also parses as an absolute Uri. The path must match a folder already in the
                // workspace, and this sync is always a local clone whatever CreateLocalClone says.
                if (sharedContext.FoldersByPath.Lookup(Content) is { HasValue: true})
                {
                    var properties = new AuraFolderSyncProperties
                    {
                        IsLocalClone = true,
                        TargetFolderPath = Folder.FullPath,
                        SubscriptionConfig = new LocalFolderAuraSubscriptionConfig
                        {
                            FolderPath = Content,
                        },
                    };
                    var result = syncService.AddSync(properties);
                    Log.Debug($"Sync was added to folder {result.TargetFolder}");
                    await Task.Delay(UiConstants.ArtificialVeryShortDelay);
                    await result.Subscription.RefreshTree();
                    // Only syncs that are not local clones recalculate their actual tree config
                    // after the refresh.
                    if (!result.IsLocalClone)
                    {
                        await result.RecalculateActualTreeConfig();
                    }
                    
                    CloseController?.Close(Folder);
                    return;
                }
                
                // Reached only when Content is not the path of a known workspace folder;
                // CreateLocalClone decides whether the share is cloned.
                if (Uri.TryCreate(Content, UriKind.Absolute, out var uri))
                {
                    // The link itself is the share id, as the share registry reads it.
                    var guid = uri.ToString();
                    var properties = new AuraFolderSyncProperties
                    {
                        IsLocalClone = CreateLocalClone,
                        TargetFolderPath = Folder.FullPath,
                        SubscriptionConfig = new ShareAuraSubscriptionConfig
                        {
                            ShareId = guid,
                        },
                    };
                    var result = syncService.AddSync(properties);
                    Log.Debug($"Sync was added to folder {result.TargetFolder}");
                    await Task.Delay(UiConstants.ArtificialVeryShortDelay);
                    await result.Subscription.RefreshTree();
                    if (!result.IsLocalClone)
                    {
                        await result.RecalculateActualTreeConfig();
                    }
                    
                    CloseController?.Close(Folder);
                    return;
                }

                // Fallback: Content is parsed as aura tree text. If the serializer throws, no sync
                // is added, while a sync stopped above stays stopped.
                var auraTree = await GetConfig(Content, auraSerializer);
                var properties1 = new AuraFolderSyncProperties
                {
                    IsLocalClone = CreateLocalClone,
                    TargetFolderPath = Folder.FullPath,
                    SubscriptionConfig = new AuraFolderValueSubscriptionConfig
                    {
                        AuraTree = auraTree
                    },
                };
                var add = syncService.AddSync(properties1);
                Log.Debug($"Sync was added to folder {add.TargetFolder}");
                await Task.Delay(UiConstants.ArtificialVeryShortDelay);
                await add.Subscription.RefreshTree();
                if (!add.IsLocalClone)
                {
                    await add.RecalculateActualTreeConfig();
                }
                
                CloseController?.Close(Folder);
            }, this.WhenAnyValue(x => x.Content).Select(x => !string.IsNullOrEmpty(x)));
        }

        public IAuraFolderModel Folder
        {
            get => folder;
            set
            {
                // Assigning an equal folder again raises no PropertyChanged.
                if (Equals(folder, value))
                {
                    return;
                }

                folder = value;
                this.RaisePropertyChanged(nameof(Folder));
            }
        }

        public FolderSyncState FolderSync
        {
            get => folderSync;
            private set
            {
                if (Equals(folderSync, value))
                {
                    return;
                }

                folderSync = value;
                this.RaisePropertyChanged(nameof(FolderSync));
            }
        }

        public bool CloseOnClickAway { get; } = true;

        public ICloseController<IAuraFolderModel> CloseController { get; }

        public string Content { get; set; }

        public bool CreateLocalClone { get; set; }

        public ICommand CloseCommand { get; }

        public ICommand SyncCommand { get; }

        /// <summary>
        /// Returns AuraTreeConfig.Empty for null or empty text without calling the serializer. With
        /// no await inside, the work runs synchronously and the caller receives an already
        /// completed or faulted task.
        /// </summary>
        private static async Task<AuraTreeConfig> GetConfig(string content, IAuraTreeConfigSerializer auraSerializer)
        {
            return string.IsNullOrEmpty(content) ? AuraTreeConfig.Empty : auraSerializer.DeserializeFromText(content);
        }
    }
}
