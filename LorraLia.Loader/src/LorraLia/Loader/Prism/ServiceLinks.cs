/*
 * Defines a record of link strings and a Unity container extension. When the extension is added to
 * a container, Initialize registers each loader service as a singleton under the listed types and
 * then makes sure the Prism module extension is present.
 */
using LorraLia.Loader.Security;
using LorraLia.Loader.Services;
using LorraLia.Loader.Shared.Prism;
using LorraLia.Loader.Shared.Services;
using PoeShared.Scaffolding;
using Unity;
using Unity.Extension;

namespace LorraLia.Loader.Prism
{
    public sealed record ServiceLinks
    {
        public string Description { get; set; }
        public string Uri { get; set; }
        public string RegistrationUri { get; set; }
        public string ProfileUri { get; set; }
    }

    public sealed class LoaderUnityExtension : UnityContainerExtension
    {
        protected override void Initialize()
        {
            // Each call maps one concrete class to every type in its argument list, so
            // ModuleRegistry answers for three contracts and LoaderService for two.
            Container.RegisterSingleton<AssemblyKeyStore>(typeof(IAssemblyKeyStore))
               .RegisterSingleton<LoaderService>(typeof(LoaderServiceBase), typeof(LorraLia.Loader.Shared.Api.ILoaderApi))
               .RegisterSingleton<LoaderHubService>(typeof(ILoaderHubService))
               .RegisterSingleton<IHardwareIdProvider, UpdateChecker>()
               .RegisterSingleton<ModuleRegistry>(typeof(IConnectionStateSource), typeof(LorraLia.Loader.Services.ILoaderApi), typeof(ConnectionStateSource));
            // The Prism extension is added only when the container lacks it.
            Container.AddNewExtensionIfNotExists<PrismModuleExtension>();
        }
    }
}
