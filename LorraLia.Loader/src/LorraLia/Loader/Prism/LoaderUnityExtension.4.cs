/*
 * Registers the loader's services in the Unity container as singletons, each along with the types
 * passed beside it. It then adds one more container extension unless one of that type is already
 * present. The chained calls all act on the same container, so splitting them into variables does
 * not change the order of registration.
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
            var registerSingleton1 = Container
                .RegisterSingleton<AssemblySecurityLoader>(typeof(IAssemblySecurityService))
                .RegisterSingleton<scmndlmazl>(typeof(scmndlmazk), typeof(cwofvmnpop));
            var registerSingleton2 = registerSingleton1
                .RegisterSingleton<LoaderService>(typeof(ILoaderService))
                .RegisterSingleton<IMachineIdProvider, scmndlmazg>();
            registerSingleton2
                .RegisterSingleton<scmndlmaze>(typeof(HubConnectionBase), typeof(IHubClient), typeof(HubConnectionState));
            Container.AddNewExtensionIfNotExists<cwofvmnpoh>();
        }
    }
}
