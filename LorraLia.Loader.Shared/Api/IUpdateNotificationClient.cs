// The loader's own shared contract (no file of the first commit holds it), written from its caller in LorraLia.UI (UpdaterViewModel).
using System.Threading.Tasks;

namespace LorraLia.Loader.Shared.Api;

/// <summary>
/// The update server's changelog: the changes between two package versions, newest first.
/// </summary>
public interface IUpdateNotificationClient
{
    Task<ChangesByCommitResponse> GetChangesByCommit(ChangesByCommitRequest request);
}
