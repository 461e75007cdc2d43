using System.Threading.Tasks;
using DynamicData;
using LorraLia.Shared;

namespace LorraLia.UI.Sync
{
    /// <summary>
    /// The folders that are kept in sync with a source, and their sync states.
    /// </summary>
    internal interface IAuraSyncService
    {
        IObservableCache<FolderSyncState, IAuraFolderModel> SyncByFolder { get; }

        void StopSync(IAuraFolderModel folder);

        void UpdateFolderSync(IAuraFolderModel folder);

        Task DownloadAuraSync(IAuraFolderModel folder);
    }
}
