/*
 * Exposes license authentication, cache clearing, server assembly info and sharing of aura
 * settings through async methods. It delegates to two back ends: a synchronous loader backend,
 * whose calls are pushed onto the thread pool with Task.Run, and an async server API, whose calls
 * are awaited directly. Aura arrays are serialized before upload and deserialized after download
 * by the config serializer. A static client version is computed once and attached to the checksum
 * and authentication requests. The base URI is used in error messages and as the source of the
 * scheme and host in share links.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using LorraLia.Loader.Shared.Api;
using LorraLia.Shared;
using LorraLia.Loader.Shared.Services;
using LorraLia.Loader.Shared.Security;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Services;
using LorraLia.Loader.Api;
using LorraLia.Loader.Security;


namespace LorraLia.Loader.Services;

internal sealed class LoaderHubService : DisposableReactiveObject, ILoaderHubService
{
    private static readonly IFluentLog Log;
    private static readonly string ClientVersion;
    
    private readonly IMasterClient client;
    private readonly LoaderBackend loaderBackend;
    private readonly HardwareIdProvider2 machineService;
    private readonly IConfigSerializer serializer;
    private readonly IPasswordHasher passwordHasher;
    private readonly IServerApiClient serverApi;
    private readonly string baseUri;

    static LoaderHubService()
    {
        Log = typeof(LoaderHubService).PrepareLogger();
        // Reads the version of the assembly that defines IServerApiClient, falling back to
        // NotSpecifiedVersion when that assembly has no version.
        ClientVersion = typeof(IServerApiClient).Assembly.GetName().Version?.ToString() ?? AssemblyExtensions.VersionExtensions.NotSpecifiedVersion;
    }

    public string HubAddress => baseUri;

    public ConnectionState ConnectionState => client.State;

    public async Task ClearCache()
    {
        Log.Info("Clearing cache");
        // Task.Run keeps the synchronous backend call off the caller's thread.
        await Task.Run(() => loaderBackend.ClearCache());
    }
    
    public async Task<IDictionary<string, string>> GetServerInfo()
    {
        var serverResponse = await Task.Run(() =>
        {
            var request = new AuthRequest
            {
                ClientVersion = ClientVersion
            };
            return loaderBackend.GetChecksum(request);
        });
        // A null AssemblyKeyByName yields an empty dictionary rather than null, so callers never
        // need a null check.
        var result = serverResponse.AssemblyKeyByName?.ToDictionary(x => x.Key, x => x.Value) ?? new Dictionary<string, string>();
        return result;
    }

    public async Task<License> Authenticate(string username, string password)
    {
        try
        {
            return await Task.Run(() =>
            {
                var credentials = new LicenseCredentials
                {
                    User = username,
                    PasswordHash = passwordHasher.GeneratePasswordHash(password)
                };
                credentials.EnvironmentInfo = new EnvironmentInfo
                {
                    FrameworkVersion = Environment.Version.ToString(),
                    OsVersion = Environment.OSVersion.ToString(),
                    MachineName = Environment.MachineName,
                    HardwareId = machineService.Id,
                    ClientVersion = ClientVersion
                };
                // This debug log includes the machine name and hardware id.
                Log.Debug($"Environment info: {credentials.EnvironmentInfo}");
                
                return loaderBackend.Authenticate(credentials);
            });
        }
        catch (Exception e)
        {
            // The await inside the try rethrows any failure from the backend here, so every
            // authentication error reaches callers as an ApplicationException naming the hub.
            throw new ApplicationException($"Failed to authenticate in {baseUri}", e);
        }
    }

    public async Task<Uri> UploadChatContent(IAuraProperties[] auraProperties, string username)
    {
        Log.Debug($"Uploading aura content, total length: {auraProperties.Length}, selected space: {HubAddress}");

        var request = new AddChatContentRequest
        {
            Content = serializer.Serialize(auraProperties),
            Username = username,
            ClientVersion = IServerApiClient.CurrentClientVersion
        };

        var response = await serverApi.AddChatContentAsync(request);
        Log.Debug($"Response from chat content upload: {response.DumpToTextRaw()}");
        // Both a null and an empty Id count as a failed upload.
        if (string.IsNullOrEmpty(response.Id))
        {
            throw new ApplicationException($"Failed to upload content to chat, invalid response received from {HubAddress}");
        }
        
        var query = new Uri(HubAddress);
        // Only the scheme and host of the hub address are kept, so any port or path in it is
        // dropped from the share link. The link is built as scheme, host, ContentController.Prefix
        // and the returned Id.
        return new Uri($"{query.Scheme}://{query.Host}/{ContentController.Prefix}/{response.Id}");
    }

    public async Task<IAuraProperties[]> DownloadChatContent(Uri uri)
    {
        try
        {
            Log.Info($"Downloading chat from {uri}");

            var httpResult = await serverApi.DownloadContentAsync(uri);

            Log.Info($"Response from download content call:\n{httpResult.DumpToTextRaw()}\n Selected area: {HubAddress}");
            // Deserialization runs on the thread pool. A failure here or in the download is
            // wrapped by the catch below, together with the requested URI.
            var result = await Task.Run(() => serializer.Deserialize<IAuraProperties[]>(httpResult.Content));
            return result;
        }
        catch (Exception e)
        {
            throw new ApplicationException($"Failed to download aura with id {uri}", e);
        }
    }
}
