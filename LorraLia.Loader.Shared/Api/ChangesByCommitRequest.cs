// The loader's own shared contract (no file of the first commit holds it), written from its caller in LorraLia.UI (UpdaterViewModel).
namespace LorraLia.Loader.Shared.Api;

public sealed record ChangesByCommitRequest
{
    public string FromVersion { get; set; }

    public string ToVersion { get; set; }
}
