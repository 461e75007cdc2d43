// The loader's own shared contract (no file of the first commit holds it), written from its callers in LorraLia.Social.
namespace LorraLia.Loader.Api;

/// <summary>
/// The channel's recent posts and its member count, as the hub sends them on each update.
/// </summary>
public sealed record RoomUpdate
{
    public MessageDto[] Messages { get; set; }

    public int MemberCount { get; set; }
}
