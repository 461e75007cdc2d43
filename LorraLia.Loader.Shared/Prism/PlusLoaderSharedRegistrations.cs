// The loader's own shared contract (no file of the first commit holds it), written from its callers in LorraLia.Loader.
using LorraLia.Loader.Shared.Security;
using Unity;
using Unity.Extension;

namespace LorraLia.Loader.Shared.Prism;

public sealed class PlusLoaderSharedRegistrations : UnityContainerExtension
{
    protected override void Initialize()
    {
        Container.RegisterSingleton<ICryptoTransformProcessor, CryptoTransformProcessor>();
        Container.RegisterSingleton<ICryptoProcessor, CryptoProcessor>();
    }
}
