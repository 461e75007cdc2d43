/*
 * Registers the loader's services in the Unity container as singletons, then adds the Prism loader
 * module extension to the same container.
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
            // The registrations are chained, each call returning the container; ModuleRegistry
            // alone is registered against three types in one call.
            Container
                .RegisterSingleton<AssemblyKeyManager>(typeof(IAssemblyKeyProvider))
                .RegisterSingleton<EncryptedModuleLoader>(typeof(IEncryptedModuleLoader), typeof(IEncryptedModuleApi))
                .RegisterSingleton<HubClient>(typeof(IHubClient))
                .RegisterSingleton<IModuleStore, ModuleStore>()
                .RegisterSingleton<ModuleRegistry>(typeof(IConnectionStateSource), typeof(ModuleRegistrationService), typeof(ConnectionStateSource));
            // The IfNotExists form keeps a repeated Initialize from adding PrismLoaderModule a
            // second time.
            Container.AddNewExtensionIfNotExists<PrismLoaderModule>();
        }
    }
}
