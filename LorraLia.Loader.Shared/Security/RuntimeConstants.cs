// The loader's own shared contract (no file of the first commit holds it), written from its callers in LorraLia.Loader.
namespace LorraLia.Loader.Shared.Security;

/// <summary>
/// File extensions of the encrypted module files that the loader finds on disk.
/// </summary>
public static class RuntimeConstants
{
    public const string CompressedModuleExt = ".dll.enc";

    public const string LazyModuleExt = ".lazy.enc";
}
