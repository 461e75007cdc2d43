using LorraLia.Shared.Services;

namespace LorraLia.UI.Sync
{
    /// <summary>
    /// The sync of one folder with its source, as the workspace and the folder editor see it.
    /// </summary>
    internal interface FolderSyncState
    {
        IAuraSubscription Subscription { get; }
    }
}
