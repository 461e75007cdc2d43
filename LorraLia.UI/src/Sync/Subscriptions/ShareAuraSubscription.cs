/*
 * Implements a folder subscription backed by a shared aura set, identified by the share id from
 * the initial config. QueryTree downloads the share through the share provider registry, keeps the
 * result in Latest and returns its content as a tree. Update uploads every item of a given tree
 * under the same share id. Saving writes the share id, plus the owner name via ToSecuredString (or
 * null when there is no owner), into the config. Each instance logs with a suffix that contains
 * its share id.
 */
using System.Linq;
using System.Security;
using LorraLia.Loader.Shared.Api;
using LorraLia.Shared;
using LorraLia.Shared.Sharing.Services;
using LorraLia.UI.Prism.Modularity;
using LorraLia.UI.Sharing.Services;
using LorraLia.UI.Sync.Merge;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PropertyBinder;
using ReactiveUI;

namespace LorraLia.UI.Sync.Subscriptions;

internal sealed class ShareAuraSubscription : FolderSubscriptionBase<ShareAuraSubscriptionConfig>
{
    private readonly LoaderApi loaderApi;
    private readonly ShareProviderRegistry sharingService;
    private static readonly Binder<ShareAuraSubscription> Binder = new();
    private readonly IFluentLog log;
    private ShareInfo latest;

    public ShareAuraSubscription(ShareAuraSubscriptionConfig config, IClock clock, LoaderApi shareAuraManager, ShareProviderRegistry auraManagerWithSharing)
        : base(config, clock)
    {
        loaderApi = shareAuraManager;
        sharingService = auraManagerWithSharing;
        log = GetType().PrepareLogger().WithSuffix(StringResources.hufltysusq(1190)
            + config.ShareId);
        Binder.Attach(this).AddTo(base.Anchors);
    }

    private IFluentLog Log => log;

    private ShareInfo Latest
    {
        get
        {
            return latest;
        }
        set
        {
            // Assigning an equal value returns early, so PropertyChanged is raised only on an
            // actual change.
            if (latest == value)
            {
                return;
            }
            latest = value;
            this.RaisePropertyChanged("Latest");
        }
    }

    protected override void VisitSave(ShareAuraSubscriptionConfig config)
    {
        base.VisitSave(config);
        config.ShareId = base.InitialProperties.ShareId;
        config.UserName = ShareOwner?.ToSecuredString();
    }

    public override async System.Threading.Tasks.Task<AuraTreeConfig> QueryTree()
    {
        Log.Debug(() => StringResources.hufltysusq(1141));
        Latest = await sharingService.Download(base.InitialProperties.ShareId);
        return new AuraTreeConfig(Latest.Content);
    }

    public override async System.Threading.Tasks.Task Update(AuraTreeConfig auraTree)
    {
        Log.Debug(() => StringResources.hufltysusq(1117));
        // The tree is flattened into all of its items before upload.
        var val = auraTree.AllItems.ToArray();
        await sharingService.Update(new ShareInfo
        {
            Content = val,
            ShareId = base.InitialProperties.ShareId
        });
    }
}
