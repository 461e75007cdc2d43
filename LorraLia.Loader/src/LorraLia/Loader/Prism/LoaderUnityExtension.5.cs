/*
 * Registers the loader's core services in the Unity container as singletons under their listed
 * service types, covering AssemblyKeyProvider, LoaderService, LoaderHubClient, ModuleRegistry and
 * AppShell, and then adds the Prism bootstrap extension.
 */
using LorraLia.Loader.Security;
using LorraLia.Loader.Services;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Prism;
using LorraLia.Loader.Shared.Services;
using PoeShared.Scaffolding;
using Unity;
using Unity.Extension;

namespace LorraLia.Loader.Prism
{
    public sealed class LoaderUnityExtension : UnityContainerExtension
    {
        protected override void Initialize()
        {
            Container
                .RegisterSingleton<AssemblyKeyProvider>(typeof(IAssemblyKeyProvider))
                .RegisterSingleton<LoaderService>(
                    typeof(ILoaderService),
                    typeof(ILoaderApi))
                .RegisterSingleton<LoaderHubClient>(typeof(IModuleCache))
                .RegisterSingleton<IModuleRegistry, ModuleRegistry>()
                .RegisterSingleton<AppShell>(
                    typeof(IAppLifetime),
                    typeof(AppLifetimeService),
                    typeof(ConnectionStateSource));
            // Added after the registrations and skipped when the container already has it, so the
            // extension is never attached twice.
            Container.AddNewExtensionIfNotExists<PrismBootstrapExtension>();
        }
    }
}
