// The loader's own shared contract (no file of the first commit holds it), written from its callers in LorraLia.Loader.
namespace LorraLia.Loader.Shared.Api;

/// <summary>
/// Names of the headers the loader adds to each licensing call.
/// </summary>
public enum MetadataKey
{
    Version
}
