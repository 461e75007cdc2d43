/*
 * Keeps an aura tree in step with an online share picked by ShareId. A download fetches the
 * share's items through the sharing service and wraps them in a new tree. An upload flattens the
 * tree's items into an array and pushes them to the same share. A static binder derives
 * Description from the share id and is attached to each instance through Anchors.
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

internal sealed class ShareAuraSubscription : Subscription<ShareAuraSubscriptionConfig>
{
    private static readonly Binder<ShareAuraSubscription> Binder;

    private readonly ShareProviderBase onlineSharingService;

    static ShareAuraSubscription()
    {
        Binder = new Binder<ShareAuraSubscription>();
        Binder.Bind(x => $"Share: {x.InitialProperties.ShareId}")
            .To(x => x.Description);
    }

    public ShareAuraSubscription(
        ShareAuraSubscriptionConfig initialProperties, 
        IClock clock,
        ShareProviderBase onlineSharingService) : base(initialProperties, clock)
    {
        this.onlineSharingService = onlineSharingService;
        Log = GetType().PrepareLogger().WithSuffix($"shareId: {initialProperties.ShareId}");
        Binder.Attach(this).AddTo(Anchors);
    }

    private IFluentLog Log { get; }

    protected override void VisitSave(ShareAuraSubscriptionConfig loadFrom)
    {
        base.VisitSave(loadFrom);
        // The share id is copied after the base fields are saved, so a reloaded subscription
        // points at the same share.
        loadFrom.ShareId = InitialProperties.ShareId;
    }

    protected override async Task<AuraTreeConfig> DownloadImplAsync()
    {
        Log.Debug(() => $"Downloading aura tree from share");
        var auras = await onlineSharingService.Download(InitialProperties.ShareId);
        return new AuraTreeConfig(auras);
    }

    protected override async Task UploadImplAsync(AuraTreeConfig auraTree)
    {
        Log.Debug(() => $"Uploading aura tree to share");
        var auras = auraTree.AllItems.ToArray();
        await onlineSharingService.Update(InitialProperties.ShareId, auras);
    }
}
