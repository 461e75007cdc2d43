/*
 * Declares the contracts for a loader that works with a remote server: licensing and profile-token
 * requests, a hub connection that activates licenses, fetches assembly keys and uploads exception
 * files, and a store that caches assembly encryption info by name. Only interfaces are declared
 * here, so no call order is enforced in this code.
 */
using PoeShared.Scaffolding;

namespace LorraLia.Loader.Remote
{
    public interface IRemoteLoaderClient : IDisposableReactiveObject
    {
        LorraLia.Loader.Api.LoaderResponse LatestResponse { get; set; }
    }
}

namespace LorraLia.Loader.Security
{
    internal interface IAssemblyKeyStore
    {
		DynamicData.IObservableCache<LorraLia.Loader.Shared.Api.AssemblyEncryptionInfo, string> AssemblyKeyByName { get; }
		/// <summary>
		/// The dictionary has the same string-to-string shape that IHubConnection.GetAssemblyKeys
		/// returns.
		/// </summary>
		void LoadAssemblyKeys(System.Collections.Generic.IDictionary<string, string> data);
    }
}

namespace LorraLia.Loader.Services
{
    internal interface ILicenseService
    {
        System.Threading.Tasks.Task<Standard.Licensing.License> RequestLicense(LorraLia.Loader.Api.UserCredentials request);

        System.Threading.Tasks.Task<LorraLia.Loader.Api.ProfileReply> RequestToken(LorraLia.Loader.Api.ProfileRequest request);

        System.Threading.Tasks.Task ClearSession();
    }

    internal interface IHubConnection : IDisposableReactiveObject
    {
        string HubAddress { get; }
        LorraLia.Loader.Shared.Api.ConnectionState ConnectionState { get; }
		/// <summary>
		/// Credentials are passed as two plain strings, while RequestLicense takes a
		/// UserCredentials object.
		/// </summary>
		System.Threading.Tasks.Task<Standard.Licensing.License> ActivateLicense(string username, string password);

		System.Threading.Tasks.Task<System.Collections.Generic.IDictionary<string, string>> GetAssemblyKeys();

		System.Threading.Tasks.Task ConnectAsync();

		/// <summary>
		/// The report is passed as a FileInfo rather than as its contents.
		/// </summary>
		System.Threading.Tasks.Task<LorraLia.Loader.Shared.Api.ReportUploadResponse> SendException(System.IO.FileInfo file);
    }

    internal interface IIdentifiable
    {
        public string Id { get; }
    }

    /// <summary>
    /// Joins the ILoaderApi surface with a NetworkCredential that has a public setter.
    /// </summary>
    internal interface IHubCredentials : IDisposableReactiveObject, LorraLia.Loader.Shared.Api.ILoaderApi
    {
        System.Net.NetworkCredential Credentials { get; set; }
    }
}
