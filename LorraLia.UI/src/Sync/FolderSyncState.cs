using System.Threading.Tasks;
using DynamicData;
using LorraLia.Shared;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Sync.Subscriptions;

namespace LorraLia.UI.Sync
{
    /// <summary>
    /// The sync of one folder with its source, as the workspace and the folder editor see it.
    /// </summary>
    internal interface FolderSyncState
    {
        IFolderSubscription Subscription { get; }

        IAuraFolderModel TargetFolder { get; }

        bool IsLocalClone { get; }

        AuraTreeSnapshot PendingChanges { get; }

        IObservableList<string> SynchronizationLog { get; }

        Task ApplyPendingChanges();

        Task RecalculateActualTreeConfig();

        Task PublishChanges();
    }
}
