// The loader's own interface (no file of the first commit holds it), written from LicensingService
// and the registration in PlusLoaderRegistrations.
using DynamicData;
using LorraLia.Loader.Shared.Api;
using PoeShared.Scaffolding;
using Standard.Licensing;

namespace LorraLia.Loader.Hub;

internal interface ILicensingService : ILicenseProvider, IDisposableReactiveObject
{
    License ActiveLicense { get; }

    IObservableCache<AssemblyEncryptionInfo, string> AssemblyKeyByName { get; }

    License LoadLicense(string licenseText);
}
