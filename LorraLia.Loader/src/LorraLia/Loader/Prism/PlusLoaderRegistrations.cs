/*
 * Registers the loader's module loading, licensing and hub services as singletons in the Unity
 * container, then adds the shared registrations extension if it is not there yet.
 */
using System;
using LorraLia.Loader.Hub;
using LorraLia.Loader.Security;
using PoeShared.Scaffolding;
using Unity;
using Unity.Extension;

namespace LorraLia.Loader.Prism
{
    /// <summary>
    /// Read by EyeHubClient.HandleConfig, which takes the host of Uri and connects on GrpcPort.
    /// </summary>
    public struct HubConnectionInfo
    {
        public string Description { get; set; }

        public string Uri { get; set; }

        public int GrpcPort { get; set; }
    }

    public sealed class PlusLoaderRegistrations : UnityContainerExtension
    {
        protected override void Initialize()
        {
            // Each registration lists the interfaces its one implementation serves, so
            // IEyeHubClient and ILoaderClient are both registered to the singleton EyeHubClient.
            Container
                .RegisterSingleton<LicensedModuleLoader>(
                    new[]
                    {
                        typeof(ILicensedModuleLoader)
                    })
                .RegisterSingleton<LicensingService>(
                    new[]
                    {
                        typeof(ILicensingService), 
                        typeof(Shared.Api.ILicenseProvider)
                    })
                .RegisterSingleton<EyeHubService>(
                    new[]
                    {
                        typeof(IEyeHubService)
                    })
                .RegisterSingleton<EyeHubClient>(
                    new[]
                    {
                        typeof(IEyeHubClient),
                        typeof(Shared.Services.ILoaderClient)
                    });

            // Added only when absent, so the shared registrations are not installed twice.
            Container.AddNewExtensionIfNotExists<Shared.Prism.PlusLoaderSharedRegistrations>();
        }
    }
}
