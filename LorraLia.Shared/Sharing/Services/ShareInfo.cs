// The product's own shared contract (no file of the first commit holds it): a share as the share
// registry downloads and updates it: its id and the auras it holds.
namespace LorraLia.Shared.Sharing.Services;

public sealed record ShareInfo
{
    public string ShareId { get; init; }

    public IAuraProperties[] Content { get; init; }
}
