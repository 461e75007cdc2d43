/*
 * Presents one aura folder as a node in a tree view and keeps it consistent with its folder model
 * through a static set of property bindings. The constructor subscribes to the folder's sync state
 * and mirrors the child nodes into a marker collection, then attaches the bindings. Those bindings
 * sum the children's aura counts, derive edit and create permissions from the folder's edit modes,
 * and choose the folder icon. The folder commands either fan out to every aura node below this
 * folder or go to the sync service.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DynamicData;
using LorraLia.Shared;
using LorraLia.UI.AuraTree.Services;
using LorraLia.UI.Sync;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI;
using PropertyBinder;

namespace LorraLia.UI.AuraTree.ViewModels;

internal partial class ReactiveFolderTreeItemViewModel : TreeViewItemViewModelBase, IAuraTreeFolderNode, PoeShared.UI.IDirectoryTreeViewItemViewModel
{
    private static readonly Binder<ReactiveFolderTreeItemViewModel> Binder;

    private readonly IAuraSyncService syncService;
    private readonly IReadOnlyObservableCollection<IAuraTreeItemMarker> auraItems;

    private bool canSetEditMode;
    private string editModeIcon;
    private string icon;
    private FolderSyncState folderSync;

    static ReactiveFolderTreeItemViewModel()
    {
        Binder = new Binder<ReactiveFolderTreeItemViewModel>();
        // Full path is bound in both directions, so a rename on either the model or the node
        // reaches the other.
        Binder.Bind(x => x.Folder.FullPath).To(x => x.FullPath);
        Binder.Bind(x => x.Folder.CreatedAt).To(x => x.CreatedAt);

        Binder.Bind(x => x.FullPath).To(x => x.Folder.FullPath);

        // A root folder can always set its edit mode; otherwise the parent's effective mode must
        // not exceed this folder's, compared by the enum's numeric order.
        Binder.BindIf(x => x.Folder.ParentFolder != null, x => x.Folder.ParentFolder.EffectiveEditMode <= x.Folder.EffectiveEditMode)
            .Else(x => true)
            .To(x => x.CanSetEditMode);

        Binder.Bind(x => x.Folder.EffectiveEditMode == AuraEditMode.None).To(x => x.IsEditable);
        // Creating needs an editable folder whose own mode is None, and at least one aura that is
        // not archived.
        Binder
            .Bind(x => !x.AllArchived && x.IsEditable && x.Folder.EditMode == AuraEditMode.None)
            .To(x => x.CanCreate);

        // Shows whichever of the own and the effective mode is greater; for example, own None with
        // effective Hidden gives the Hidden badge.
        Binder.Bind(x => GetEditModeIcon(x.Folder.EditMode >= x.Folder.EffectiveEditMode ? 
            x.Folder.EditMode : 
            x.Folder.EffectiveEditMode)).To(x => x.EditModeIcon);
        
        // Each aggregate count is the sum of the direct children's counts, and a child folder
        // brings its own summed count, so totals cover the whole subtree.
        Binder.Bind(x => x.auraItems.Sum(y => y.AuraCount)).To(x => x.AuraCount);
        Binder.Bind(x => x.auraItems.Sum(y => y.LoadedAuraCount)).To(x => x.LoadedAuraCount);
        Binder.Bind(x => x.auraItems.Sum(y => y.InitializedAuraCount)).To(x => x.InitializedAuraCount);
        Binder.Bind(x => x.auraItems.Sum(y => y.ArchivedAuraCount)).To(x => x.ArchivedAuraCount);
        Binder.Bind(x => x.auraItems.Sum(y => y.ReadyAuraCount)).To(x => x.ReadyAuraCount);
        
        // A visible folder counts itself plus its children's visible counts; for example, children
        // at 1 and 3 give 5. A hidden folder gives 0 whatever its children hold.
        Binder.BindIf(
                x => x.IsVisible.Value == true, 
                x => x.auraItems.Sum(y => y.VisibleCount) + 1)
            .Else(x => 0)
            .To(x => x.VisibleCount);
        
        // The sync flag is passed only when both the sync state and its subscription exist;
        // otherwise null lets GetIcon fall back to the archive, alert and open checks.
        Binder.Bind(x =>
                GetIcon(
                    x.IsExpanded, 
                    x.AllArchived,
                    x.ReadyAuraCount != x.LoadedAuraCount, 
                    x.EditModeIcon,
                    x.FolderSync != null && x.FolderSync.Subscription != null ? 
                        x.FolderSync.Subscription.IsEditable : 
                        default(bool?)))
            .To(x => x.Icon);
        
        // The four bindings pair up in both directions, and they copy expansion and selection only
        // while the owner's KeepSelectionInSync flag is set.
        Binder.BindIf(x => x.Owner.KeepSelectionInSync, x => x.Folder.IsExpanded).To(x => x.IsExpanded);
        Binder.BindIf(x => x.Owner.KeepSelectionInSync, x => x.IsExpanded).To(x => x.Folder.IsExpanded);
        Binder.BindIf(x => x.Owner.KeepSelectionInSync, x => x.Folder.IsSelected).To(x => x.IsSelected);
        Binder.BindIf(x => x.Owner.KeepSelectionInSync, x => x.IsSelected).To(x => x.Folder.IsSelected);
    }

    public ReactiveFolderTreeItemViewModel(IEyeTreeViewAdapter owner, ITreeNodeWithChildren<IAuraItemModel, string, ITreeViewItemViewModel> node, IAuraSyncService syncService) : base(node)
    {
        Folder = (IAuraFolderModel) node.Item;
        Owner = owner;
        this.syncService = syncService;
        // The subscription is added to Anchors, so it lasts only as long as those anchors are
        // kept.
        syncService.SyncByFolder.WatchCurrentValue(Folder).Subscribe(SetFolderSync).AddTo(Anchors);
        // The marker collection must be filled before Binder.Attach below, because the count
        // bindings read auraItems.
        ChildrenList.Connect().Transform(x => (IAuraTreeItemMarker) x).BindToCollection(out auraItems).Subscribe().AddTo(Anchors);
        ArchiveDirectoryCommand = CommandWrapper.Create(ArchiveDirectory);
        RestoreDirectoryCommand = CommandWrapper.Create(RestoreDirectory);
        LoadAurasCommand = CommandWrapper.Create(LoadAuras);
        UnloadAurasCommand = CommandWrapper.Create(UnloadAuras);
        // Sets the model's mode directly; EditModeIcon, CanCreate and the other bound values then
        // recompute from the model.
        SetEditModeCommand = CommandWrapper.Create<AuraEditMode>(x => Folder.EditMode = x);
        ShowSyncEditorCommand = CommandWrapper.Create(SaveFolderSync);
        Binder.Attach(this).AddTo(Anchors);
    }

    public CommandWrapper SetEditModeCommand { get; }

    public CommandWrapper ArchiveDirectoryCommand { get; }

    public CommandWrapper RestoreDirectoryCommand { get; }

    public CommandWrapper LoadAurasCommand { get; }

    public CommandWrapper UnloadAurasCommand { get; }

    public CommandWrapper ShowSyncEditorCommand { get; }

    public bool CanSetEditMode
    {
        get => canSetEditMode;
        private set => RaiseAndSetIfChanged(ref canSetEditMode, value);
    }

    public string EditModeIcon
    {
        get => editModeIcon;
        private set => RaiseAndSetIfChanged(ref editModeIcon, value);
    }

    public string Icon
    {
        get => icon;
        private set => RaiseAndSetIfChanged(ref icon, value);
    }

    public IAuraFolderModel Folder { get; }

    public FolderSyncState FolderSync
    {
        get => folderSync;
        private set => RaiseAndSetIfChanged(ref folderSync, value);
    }

    /// <summary>
    /// Returns null for None so no badge is drawn; an unknown mode throws rather than showing a
    /// wrong badge.
    /// </summary>
    /// <summary>
    /// A synced folder shows its sync state; otherwise an archived, a not yet ready, an open or a
    /// closed folder.
    /// </summary>
    private static string GetIcon(bool isExpanded, bool allArchived, bool hasNotReady, string editModeIcon, bool? syncIsEditable)
    {
        if (syncIsEditable != null)
        {
            return syncIsEditable.Value ? "FolderSync" : "FolderLock";
        }

        if (allArchived)
        {
            return "Archive";
        }

        if (hasNotReady)
        {
            return "FolderAlert";
        }

        return isExpanded ? "FolderOpen" : "Folder";
    }

    private static string? GetEditModeIcon(AuraEditMode value)
    {
        return value switch
        {
            AuraEditMode.None => null,
            AuraEditMode.Hidden => "Eye",
            AuraEditMode.Normal => "FileCancel",
            AuraEditMode.Full => "AccountKey",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null)
        };
    }

    /// <summary>
    /// Collects the aura nodes below this folder and runs each node's archive command only where
    /// CanExecute allows, skipping the rest. A folder with no auras does nothing.
    /// </summary>
    private void ArchiveDirectory()
    {
        var descendants = this.FindChildrenOfType<IAuraTreeAuraNode>();
        descendants.Select(x => x.Value)
            .Where(x => x.ArchiveDirectoryCommand.CanExecute(null))
            .ForEach(x => x.ArchiveDirectoryCommand.Execute(null));
    }

    private void RestoreDirectory()
    {
        var descendants = this.FindChildrenOfType<IAuraTreeAuraNode>();
        descendants.Select(x => x.Value)
            .Where(x => x.RestoreDirectoryCommand.CanExecute(null))
            .ForEach(x => x.RestoreDirectoryCommand.Execute(null));
    }

    /// <summary>
    /// Loading follows the same pattern as archiving; nodes that refuse the command are left
    /// unchanged.
    /// </summary>
    private void LoadAuras()
    {
        var descendants = this.FindChildrenOfType<IAuraTreeAuraNode>();
        descendants.Select(x => x.Value)
            .Where(x => x.LoadAuraCommand.CanExecute(null))
            .ForEach(x => x.LoadAuraCommand.Execute(null));
    }

    private void UnloadAuras()
    {
        var descendants = this.FindChildrenOfType<IAuraTreeAuraNode>();
        descendants.Select(x => x.Value)
            .Where(x => x.UnloadAuraCommand.CanExecute(null))
            .ForEach(x => x.UnloadAuraCommand.Execute(null));
    }

    /// <summary>
    /// ShowSyncEditorCommand runs this; it asks the sync service to update the sync of this folder.
    /// </summary>
    private async Task SaveFolderSync()
    {
        this.syncService.UpdateFolderSync(Folder);
    }

    private async Task DownloadFolderSync()
    {
        await this.syncService.DownloadAuraSync(Folder);
    }

    /// <summary>
    /// Called for each sync state the service publishes for this folder; the change notification
    /// makes the Icon binding pick the sync or lock icon.
    /// </summary>
    private void SetFolderSync(FolderSyncState folderSyncState)
    {
        this.FolderSync = folderSyncState;
    }
}
