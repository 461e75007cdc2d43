// The loader's own shared contract (no file of the first commit holds it), written from its callers in LorraLia.Loader.
namespace LorraLia.Loader.Shared.Api;

public sealed record CreateShareRequest
{
    public string Content { get; set; }

    public string Username { get; set; }

    public string ClientVersion { get; set; }
}
