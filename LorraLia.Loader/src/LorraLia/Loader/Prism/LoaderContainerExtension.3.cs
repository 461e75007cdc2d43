/*
 * Registers the loader's services in the Unity container as singletons and adds the loader module
 * extension. EncryptedAssemblyLoader, ServiceRegistry, LoaderService, HardwareIdProvider and
 * ModuleEventHub are each registered once, against the types listed beside them.
 */
using PoeShared.Scaffolding;
using Unity;
using Unity.Extension;
using LorraLia.Loader.Security;
using LorraLia.Loader.Services;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Prism;
using LorraLia.Loader.Shared.Services;

namespace LorraLia.Loader.Prism
{
    public sealed class LoaderContainerExtension : UnityContainerExtension
    {
        /// <summary>
        ///     Initialize the container with the Unity extension.
        /// </summary>
        protected override void Initialize()
        {
            // The discard drops the container that the fluent chain returns, since only the
            // registrations' side effects matter.
            _ = base.Container
                .RegisterSingleton<EncryptedAssemblyLoader>(typeof(IAssemblyKeyRegistry))
                .RegisterSingleton<ServiceRegistry>(typeof(ModuleCatalogService), typeof(IModuleInfoProvider))
                .RegisterSingleton<LoaderService>(typeof(ILoaderService))
                .RegisterSingleton<HardwareIdProvider, ModuleResolver>()
                .RegisterSingleton<ModuleEventHub>(typeof(IHubConnection), typeof(ILoaderApiClient), typeof(HubConnection));
            // The extension is added only when absent, so running this again does not attach a
            // second LoaderModule.
            base.Container.AddNewExtensionIfNotExists<LoaderModule>();
        }
    }
}
