using PoeShared.Scaffolding;
using Unity;
using Unity.Extension;

namespace LorraLia.Loader.Prism
{
	/// <summary>
	/// Registers the loader's services as singletons in the Unity container when this extension is
	/// initialized, then makes sure the shared Prism container extension is present.
	/// </summary>
	public sealed class ServicesUnityExtension : UnityContainerExtension
	{
        protected override void Initialize()
		{
			// The registrations are chained on the container, and each type array lists the
			// interfaces tied to one concrete singleton. For example, LicenseManager is tied to
			// both ILoaderConnection and Shared.Api.ILoaderApi.
			base.Container.RegisterSingleton<Security.SecureModuleLoader>(new System.Type[]
			{
				typeof(Security.ILicenseValidator)
			}).RegisterSingleton<Services.LicenseManager>(new System.Type[]
			{
				typeof(Services.ILoaderConnection),
				typeof(Shared.Api.ILoaderApi)
			}).RegisterSingleton<Services.HubConnectionService>(new System.Type[]
			{
				typeof(Services.IHubConnectionService)
			}).RegisterSingleton<Services.ILoaderSettings, Services.RemoteBlobSource>().RegisterSingleton<Services.IScriptCompiler, Services.ScriptCompiler>().RegisterSingleton<Services.LicenseClientService>(new System.Type[]
			{
				typeof(Shared.Services.IApplicationState),
				typeof(Services.ILoaderApi),
				typeof(Shared.Services.ILoaderSession)
			});
			// This runs after the registrations and only adds the extension if it is missing, so
			// an extension already added elsewhere is not added again.
			base.Container.AddNewExtensionIfNotExists<Shared.Prism.PrismContainerExtension>();
		}
	}
}
