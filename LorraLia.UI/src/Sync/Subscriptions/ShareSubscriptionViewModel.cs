/*
 * Connects a subscription to a remote share, identified by ShareId, through
 * IAuraShareManagerClient. Synchronizing uploads every item of the given tree with Update. Reading
 * the actual tree downloads the share's contents and wraps them in a new AuraTreeConfig.
 * Description and the log suffix are both built from the share id, and saving copies that id into
 * the config.
 */
using System.Linq;
using System.Threading.Tasks;
using LorraLia.UI.Prism.Modularity;
using LorraLia.UI.Sharing.Services;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PropertyBinder;

namespace LorraLia.UI.Sync.Subscriptions;

internal sealed class ShareSubscriptionViewModel : FolderSubscriptionBase<ShareAuraSubscriptionConfig>
{
    private readonly IAuraShareManagerClient auraShareManagerClient;
    
    private static readonly Binder<ShareSubscriptionViewModel> Binder = new();
    private readonly IFluentLog Log;

    static ShareSubscriptionViewModel()
    {
        Binder.Bind(x => string.Format(StringTable.GetString(18736), x.InitialProperties.ShareId)).To(x => x.Description);
    }

    public ShareSubscriptionViewModel(
        ShareAuraSubscriptionConfig config,
        IClock clock,
        IAuraShareManagerClient auraShareManagerClient) : base(config, clock)
    {
        this.auraShareManagerClient = auraShareManagerClient;
        // The suffix carries the share id, so messages from several share subscriptions can be
        // told apart.
        Log = GetType().PrepareLogger().WithSuffix(StringTable.GetString(18753) + config.ShareId);
        
        Binder.Attach(this).AddTo(Anchors);
    }

    protected override async Task DoSynchronize(AuraTreeConfig auraTree)
    {
        Log.Debug(() => StringTable.GetString(18762));
        // AllItems is turned into an array, so the whole tree is sent in a single Update call.
        await auraShareManagerClient.Update(InitialProperties.ShareId, auraTree.AllItems.ToArray());
    }
    
    protected override void VisitSave(ShareAuraSubscriptionConfig model)
    {
        base.VisitSave(model);
        // The id is taken from InitialProperties, so it stays the one the subscription was created
        // with.
        model.ShareId = InitialProperties.ShareId;
    }

    protected override async Task<AuraTreeConfig> GetActualTreeConfigAsync()
    {
        Log.Debug(() => StringTable.GetString(18802));
        return new(await auraShareManagerClient.Download(InitialProperties.ShareId));
    }
}
