// The loader's own shared contract (no file of the first commit holds it), written from its callers in LorraLia.Loader.
using Standard.Licensing;

namespace LorraLia.Loader.Shared.Api;

/// <summary>
/// The signed-in user and the licence in effect.
/// </summary>
public interface ILoaderApi : ILicenseProvider
{
    License ActiveLicense { get; }

    License LoadLicense(string licenseText);
}
