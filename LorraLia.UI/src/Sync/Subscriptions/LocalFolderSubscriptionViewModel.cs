/*
 * Presents a subscription that mirrors a local aura folder. The constructor stores the folder
 * model and attaches a static binder that keeps Description in step with the folder's full path.
 * Saving writes that path back into the config, and reading the actual tree collects the
 * properties of the items found under that path.
 */
using System.Linq;
using System.Threading.Tasks;
using LorraLia.Shared;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Prism.Modularity;
using PoeShared;
using PoeShared.Scaffolding;
using PropertyBinder;

namespace LorraLia.UI.Sync.Subscriptions;

internal sealed class LocalFolderSubscriptionViewModel : FolderSubscriptionBase<LocalFolderAuraSubscriptionConfig>
{
    private readonly AuraDependencies auraDependencies; 
    
    private static readonly Binder<LocalFolderSubscriptionViewModel> Binder = new();

    static LocalFolderSubscriptionViewModel()
    {
        // The binding reads Folder.FullPath, so the description follows the folder's current path
        // instead of a fixed string.
        Binder.Bind(x => string.Format(StringTable.GetString(18884), x.Folder.FullPath)).To(x => x.Description);
    }
    
    public LocalFolderSubscriptionViewModel(
        LocalFolderAuraSubscriptionConfig config,
        IAuraFolderModel folder,
        AuraDependencies auraDependencies,
        IClock clock) : base(config, clock)
    {
        this.auraDependencies = auraDependencies;
        Folder = folder;
        // Attach runs after Folder is assigned, because the binding reads Folder. The returned
        // subscription is added to Anchors so it is released along with them.
        Binder.Attach(this).AddTo(Anchors);
    }

    public IAuraFolderModel Folder { get; }

    protected override void VisitSave(LocalFolderAuraSubscriptionConfig model)
    {
        base.VisitSave(model);
        // The path comes from the live folder model, not from the incoming config, so a moved
        // folder is saved under its current path.
        model.FolderPath = Folder.FullPath;
    }

    protected override async Task<AuraTreeConfig> GetActualTreeConfigAsync()
    {
        // The dependencies are cast to ISharedContext to reach GetTreeItems. Each returned item's
        // Properties becomes one entry of the new tree.
        var items = ((ISharedContext)auraDependencies).GetTreeItems(Folder.FullPath);
        return new(items.Select(x => x.Properties).ToArray());
    }

    protected override async Task DoSynchronize(AuraTreeConfig auraTree)
    {
    }
}
