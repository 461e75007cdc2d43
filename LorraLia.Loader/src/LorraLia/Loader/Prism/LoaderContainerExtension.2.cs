/*
 * Unity container extension that, when initialized, registers the loader's services as singletons,
 * each concrete type mapped to the interfaces listed beside it, then adds the Prism loader
 * extension unless the container already holds one.
 */
using LorraLia.Loader.Security;
using LorraLia.Loader.Services;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Prism;
using LorraLia.Loader.Shared.Services;
using PoeShared.Scaffolding;
using Unity;

namespace LorraLia.Loader.Prism
{
    public sealed class LoaderContainerExtension : Unity.Extension.UnityContainerExtension
    {
        protected override void Initialize()
        {
            Container.RegisterSingleton<EncryptedModuleLoader>(typeof(IEncryptedModuleLoader))
                .RegisterSingleton<AppUpdateService>(typeof(ILoaderBootstrap), typeof(IAssemblyKeyRegistry))
                .RegisterSingleton<HubConnectionService>(typeof(IInstallerFacade))
                .RegisterSingleton<IProcessLauncher, ProcessLauncher>()
                .RegisterSingleton<LoaderStartup>(typeof(IConnectionMonitor), typeof(ILoaderConfiguration), typeof(IConnectionInfo));
            // Runs after the registrations above; the if-not-exists check keeps a second copy from
            // being added when this is called more than once.
            Container.AddNewExtensionIfNotExists<LoaderPrismExtension>();
        }
    }
}
