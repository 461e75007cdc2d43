// The loader's own shared contract (no file of the first commit holds it), written from its callers in LorraLia.Loader.
namespace LorraLia.Loader.Shared.Services;

/// <summary>
/// LoaderContainerExtension registers LoaderConnectionService under it; no caller uses a member of it.
/// </summary>
public interface ILoaderLicensing
{
}
