// The loader's own shared contract (no file of the first commit holds it), written from its callers in LorraLia.Social.
using Google.Protobuf.WellKnownTypes;

namespace LorraLia.Loader.Api;

/// <summary>
/// One channel post relayed by the hub; the social feed keys posts by Id.
/// </summary>
public sealed record MessageDto
{
    public ulong Id { get; set; }

    public string Username { get; set; }

    public string Content { get; set; }

    public Timestamp Timestamp { get; set; }
}
