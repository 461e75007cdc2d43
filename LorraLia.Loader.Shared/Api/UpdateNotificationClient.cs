// Stand-in for the update server's changelog service, a host this machine lacks: it knows no
// package, so it answers no changes and the update drawer shows no changelog.
using System.Threading.Tasks;

namespace LorraLia.Loader.Shared.Api;

public sealed class UpdateNotificationClient : IUpdateNotificationClient
{
    public Task<ChangesByCommitResponse> GetChangesByCommit(ChangesByCommitRequest request)
    {
        return Task.FromResult(new ChangesByCommitResponse());
    }
}
