// The loader's own shared contract (no file of the first commit holds it), written from its callers in LorraLia.Loader.
namespace LorraLia.Loader.Shared.Api;

/// <summary>
/// A share kept by the hub: CreateShare answers with its Id, FindShare with its Content.
/// </summary>
public sealed record ShareRecord
{
    public string Id { get; set; }

    public string Content { get; set; }
}
