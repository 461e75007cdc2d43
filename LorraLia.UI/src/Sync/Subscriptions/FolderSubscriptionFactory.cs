using System;
using DynamicData.Kernel;
using LorraLia.Loader.Shared.Api;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Sharing.Services;
using PoeShared;
using PoeShared.Prism;

namespace LorraLia.UI.Sync.Subscriptions;

/// <summary>
/// Makes the subscription a folder sync's settings name: a local folder of the workspace, a share,
/// or the tree the settings hold.
/// </summary>
internal sealed class FolderSubscriptionFactory : IFactory<IFolderSubscription, AuraFolderSubscriptionConfig>
{
    private readonly IClock clock;
    private readonly IEyeAuraWorkspace workspace;
    private readonly LoaderApi loaderApi;
    private readonly ShareProviderRegistry sharingService;

    public FolderSubscriptionFactory(IClock clock, IEyeAuraWorkspace workspace, LoaderApi loaderApi, ShareProviderRegistry sharingService)
    {
        this.clock = clock;
        this.workspace = workspace;
        this.loaderApi = loaderApi;
        this.sharingService = sharingService;
    }

    public IFolderSubscription Create(AuraFolderSubscriptionConfig config)
    {
        return config switch
        {
            LocalFolderAuraSubscriptionConfig local => new LocalFolderSubscription(
                local,
                workspace.FoldersByPath.Lookup(local.FolderPath).ValueOrThrow(() => new ArgumentException($"Cannot find source folder with path {local.FolderPath}")),
                workspace,
                clock),
            ShareAuraSubscriptionConfig share => new ShareAuraSubscription(share, clock, loaderApi, sharingService),
            AuraFolderValueSubscriptionConfig value => new AuraFolderValueSubscription(value, clock),
            _ => throw new ArgumentOutOfRangeException(nameof(config), config, "Unknown folder subscription")
        };
    }
}
