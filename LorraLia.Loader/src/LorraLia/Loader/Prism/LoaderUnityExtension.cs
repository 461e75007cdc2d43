using System;
using LorraLia.Loader.Security;
using LorraLia.Loader.Services;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Services;
using LorraLia.Loader.Shared.Prism;
using PoeShared.Scaffolding;
using Unity;
using Unity.Extension;

namespace LorraLia.Loader.Prism
{
    public sealed class LoaderUnityExtension : UnityContainerExtension
    {
        /// <summary>
        /// Each RegisterSingleton call hands back a container, and that container is passed
        /// straight into the next call, so every registration lands on the container this extension
        /// was added to.
        /// </summary>
        protected override void Initialize()
        {
            Unity.IUnityContainer unityContainer = Container;
            Type[] registerAs = new Type[1];
            registerAs[0] = typeof (LicenseClient);
            // SecureAssemblyLoader is registered as a singleton under the LicenseClient type,
            // which it implements.
            Unity.IUnityContainer unityContainer2 = PoeShared.Scaffolding.UnityContainerExtensions.RegisterSingleton<SecureAssemblyLoader>(unityContainer, registerAs);
            Type[] typeArray3 = new Type[2];
            typeArray3[0] = typeof (ILicenseManager);
            typeArray3[1] = typeof (ILicenseApi);
            // LicenseManager is registered as a singleton under both ILicenseManager and
            // ILicenseApi.
            Unity.IUnityContainer local3 = PoeShared.Scaffolding.UnityContainerExtensions.RegisterSingleton<LicenseManager>(unityContainer2, typeArray3);
            Type[] typeArray5 = new Type[1];
            typeArray5[0] = typeof (ILoaderHubService);
            // LoaderHubService is registered under ILoaderHubService, and then Unity's own
            // two-type overload maps HardwareIdProvider2 to the HardwareIdProvider implementation,
            // with no injection members.
            Unity.IUnityContainer local5 = Unity.UnityContainerExtensions.RegisterSingleton<HardwareIdProvider2, HardwareIdProvider>(PoeShared.Scaffolding.UnityContainerExtensions.RegisterSingleton<LoaderHubService>(local3, typeArray5), Array.Empty<Unity.Injection.InjectionMember>());
            Type[] typeArray2 = new Type[3];
            typeArray2[0] = typeof (mincamhlya);
            typeArray2[1] = typeof (LoaderBackend);
            typeArray2[2] = typeof (mincamhlyb);
            PoeShared.Scaffolding.UnityContainerExtensions.RegisterSingleton<LicenseConnection>(local5, typeArray2);
            // The guard keeps a repeated Initialize from adding this extension to the container a
            // second time.
            PoeShared.Scaffolding.UnityContainerExtensions.AddNewExtensionIfNotExists<mincamhlyn>(Container);
        }
    }
}
