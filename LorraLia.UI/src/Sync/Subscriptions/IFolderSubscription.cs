using System.Threading.Tasks;
using LorraLia.Shared.Services;
using LorraLia.UI.Prism.Modularity;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Sync.Subscriptions;

/// <summary>
/// The source a synced folder follows (a local folder, a share or a stored tree): the tree it last
/// loaded, and loading and saving that tree.
/// </summary>
internal interface IFolderSubscription : IAuraSubscription, IDisposableReactiveObject
{
    AuraFolderSubscriptionConfig Properties { get; }

    AuraTreeConfig ActualTreeConfig { get; }

    bool IsBusy { get; }

    string Description { get; }

    Task SaveTree(AuraTreeConfig treeConfig);

    Task RefreshTree();
}

/// <summary>
/// A subscription with its own kind of settings.
/// </summary>
internal interface ISubscription<out TConfig>
{
    TConfig Properties { get; }
}
