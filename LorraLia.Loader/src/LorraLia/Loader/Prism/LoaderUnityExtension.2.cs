/*
 * Registers the loader's security, session, hub and assembly-loading services as singletons when
 * this extension is added to a Unity container. Each implementation is mapped to the interfaces or
 * types it serves. LoaderPrismModule is then added as a further extension.
 */
using LorraLia.Loader.Security;
using LorraLia.Loader.Services;
using Prism.Ioc;
using Prism.Modularity;
using Unity;
using Unity.Extension;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Prism;
using LorraLia.Loader.Shared.Services;
using PoeShared.Scaffolding;

namespace LorraLia.Loader.Prism
{
    public sealed class LoaderUnityExtension : UnityContainerExtension
    {
        protected override void Initialize()
        {
            Container
                .RegisterSingleton<AssemblyKeyRegistry>(typeof(IAssemblyKeyRegistry))
                .RegisterSingleton<LoaderServiceRegistrar>(typeof(ILoaderServiceRegistrar), typeof(IAssemblyEncryptionService))
                .RegisterSingleton<HubClientService>(typeof(IHubClientService))
                .RegisterSingleton<IHardwareIdProvider, LoaderSession>()
                .RegisterSingleton<IAssemblyLoader>(typeof(IAssemblyCatalog), typeof(AssemblyKeyProvider), typeof(HubConnection));
            // Runs after the registrations above; if the container already has this extension, the
            // existing one is kept rather than added twice.
            Container.AddNewExtensionIfNotExists<LoaderPrismModule>();
        }
    }
}
