// The loader's own shared contract (no file of the first commit holds it), written from its callers in LorraLia.Loader.
using PoeShared.Scaffolding;
using Unity.Extension;

namespace LorraLia.Loader.Shared.Prism;

/// <summary>
/// Added by LoaderContainerExtension: brings in the shared registrations.
/// </summary>
public sealed class SharedPrismModule : UnityContainerExtension
{
    protected override void Initialize()
    {
        Container.AddNewExtensionIfNotExists<PlusLoaderSharedRegistrations>();
    }
}
