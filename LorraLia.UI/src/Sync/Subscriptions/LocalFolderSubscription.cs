/*
 * Implements a folder subscription whose source is a folder in the local workspace. A static
 * property binding, attached to each instance, keeps Description formatted from the folder's full
 * path. On save, the current folder path is written into the config. QueryTree asks the workspace
 * for the tree items under that path and wraps their property sets into a tree config.
 */
using System.Linq;
using LorraLia.Shared;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Prism.Modularity;
using PoeShared;
using PoeShared.Scaffolding;
using PropertyBinder;

namespace LorraLia.UI.Sync.Subscriptions;

internal sealed class LocalFolderSubscription : FolderSubscriptionBase<LocalFolderAuraSubscriptionConfig>
{
    private readonly IEyeAuraWorkspace workspace;
    private static readonly Binder<LocalFolderSubscription> Binder;
    private readonly IAuraFolderModel folder;

    static LocalFolderSubscription()
    {
        Binder = new Binder<LocalFolderSubscription>();
        // Description is produced by formatting Folder.FullPath into a resource string.
        LocalFolderSubscription.Binder.Bind(x => string.Format(StringResources.hufltysusq(803), x.Folder.FullPath)).To(x => x.Description);
    }

    public LocalFolderSubscription(
        LocalFolderAuraSubscriptionConfig config,
        IAuraFolderModel folder,
        IEyeAuraWorkspace workspace,
        IClock clock) : base(config, clock)
    {
        this.workspace = workspace;
        this.folder = folder;
        // The binding is tied to Anchors so it is released together with the subscription.
        Binder.Attach(this).AddTo(Anchors);
    }

    public IAuraFolderModel Folder => folder;

    protected override void VisitSave(LocalFolderAuraSubscriptionConfig config)
    {
        base.VisitSave(config);
        // The path is read from the live folder model at save time, after the base fields are
        // written, so the saved config follows the folder's current location.
        config.FolderPath = Folder.FullPath;
    }

    public override async System.Threading.Tasks.Task<AuraTreeConfig> QueryTree()
    {
        // Items are looked up by the folder's current full path.
        var val = workspace.GetTreeItems(Folder.FullPath);
        return new AuraTreeConfig((from item in val
            select item.Properties)
        .ToArray());
    }

    public override async System.Threading.Tasks.Task Update(AuraTreeConfig auraTree)
    {
    }
}
