/*
 * Registers the loader's services in the Unity container as singletons when this extension is
 * initialized, then adds the shared Prism module extension. Each call names a concrete class and
 * the interface types it is registered under, so one class can answer for several interfaces.
 */
namespace LorraLia.Loader.Prism;

using System.Security.Cryptography;
using LorraLia.Loader.Security;
using LorraLia.Loader.Services;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Prism;
using LorraLia.Loader.Shared.Services;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using Unity;
using Unity.Extension;
using Unity.Injection;
using Unity.Lifetime;

public sealed class LoaderContainerExtension : UnityContainerExtension
{
    protected override void Initialize()
    {
        // TokenLicenseStore is the only registration given an explicit constructor argument, a
        // logger prepared for its own type.
        Container
            .RegisterSingleton<AssemblyLoader>(typeof(IAssemblyKeyStore))
            .RegisterSingleton<LicenseService>(typeof(IHubCredentials), typeof(ILoaderApi))
            .RegisterSingleton<LoaderCacheService>(typeof(IHubConnection))
            .RegisterSingleton<IIdentifiable, HardwareIdProvider>()
            .RegisterSingleton<ILicenseSession, TokenLicenseStore>(new InjectionConstructor(typeof(TokenLicenseStore).PrepareLogger()))
            .RegisterSingleton<PoeShared.UI.IExceptionReportHandler, ExceptionReportHandler>()
            .RegisterSingleton<LoaderConnectionService>(typeof(ILoaderConnection), typeof(ILicenseService), typeof(ILoaderLicensing))
            .RegisterSingleton<IClock, Clock>()
            .RegisterSingleton<IConfigSerializer, JsonConfigSerializer>();
        Container.AddNewExtensionIfNotExists<SharedPrismModule>();
    }
}
