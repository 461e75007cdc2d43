/*
 * Wraps a hub API and a loader API so callers can await calls that are all synchronous except the
 * loader sync. Each public method builds a request, runs the call on the thread pool and reshapes
 * the reply. Apart from the injected services, the only state the methods share is HubAddress and
 * the client version string sent with requests.
 */
using LorraLia.Loader.Api;
using LorraLia.Loader.Security;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Security;
using LorraLia.Loader.Shared.Services;
using LorraLia.Shared;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LorraLia.Loader.Services;

internal sealed class HubClient : DisposableReactiveObject, IHubClient
{
    private static readonly IFluentLog Log = typeof(HubClient).PrepareLogger();
    /// <summary>
    /// If the assembly reports no version, requests carry this fixed fallback text instead.
    /// </summary>
    private static readonly string ClientVersion = typeof(ILoaderApi).Assembly.GetName()?.Version?.ToString() ?? "Unknown-1.1.2300";

    private readonly IConnectionStateSource connectionStateSource;
    private readonly IHubApi api;
    private readonly IHardwareIdProvider hardwareIdProvider;
    private readonly IConfigSerializer configSerializer;
    private readonly IPasswordHasher passwordHasher;
    private readonly ILoaderApi loaderApi;

    public string HubAddress { get; }

    /// <summary>
    /// The cast only works while the injected source is the concrete ConnectionStateSource; any
    /// other implementation throws InvalidCastException here.
    /// </summary>
    public ConnectionState ConnectionState => ((ConnectionStateSource)connectionStateSource).State;

    private void Connect()
    {
        api.Connect();
    }

    private LoginResponse InitialInfoImpl()
    {
        var request = new LoginRequest {ClientVersion = ClientVersion};
        return api.Login(request);
    }

    public async Task ResetConnection()
    {
        Log.Info("");

        await Task.Run(Connect);
    }

    public async Task<IDictionary<string, string>> GetAssemblyKeys()
    {
        var response = await Task.Run(InitialInfoImpl);
        IDictionary<string, string>  assemblyKeyByName;
        // A missing map from the login reply becomes an empty dictionary, so callers never receive
        // null.
        assemblyKeyByName = response.AssemblyKeyByName?.ToDictionary(x => x.Key, x => x.Value) ?? new Dictionary<string, string>();
        return assemblyKeyByName;
    }

    public async Task<AuthResult> Authenticate(string username, string password)
    {
        return await Task.Run(() =>
        {
            var request = new AuthRequest()
            {
                User = username,
                PasswordHash = passwordHasher.Hash(password),
            };
            request.EnvironmentInfo = new EnvironmentInfo
            {
                FrameworkVersion = Environment.Version.ToString(),
                OsVersion = Environment.OSVersion.ToString(),
                MachineName = Environment.MachineName,
                HardwareId = hardwareIdProvider.Id,
                ClientVersion = ClientVersion,
            };
            Log.Debug($"[{HubAddress}] Validating token(user: {username})");
            return api.Authenticate(request);
        });
    }

    public async Task<Uri> ResolveHubUri(IAuraProperties[] auras, string username)
    {
        Log.Debug($"Executing Download (list items: {auras.Length}) to hub by address {HubAddress}");
        // This request carries ILoaderApi.ClientVersion, not the assembly-derived ClientVersion
        // field used by the login and auth requests.
        var uploadResponse = await loaderApi.Sync(new SyncRequest
        {
            Content = configSerializer.Serialize(auras),
            Username = username,
            ClientVersion = ILoaderApi.ClientVersion,
        });

        Log.Debug($"Uploaded response: {uploadResponse.DumpToTextRaw()}");

        // A null or empty Id means no hub could be resolved, so an ApplicationException is thrown.
        if (string.IsNullOrEmpty(uploadResponse.Id))
        {
            throw new ApplicationException($"Could not resolve hub address, address by homepage is empty, homepage: {HubAddress}");
        }

        var homepageUri = new Uri(HubAddress);
        // Only the scheme and host of HubAddress are kept, and its port and path are dropped; for
        // example, Id "abc" yields that host on port 50051 with path "/abc".
        return new Uri($"{homepageUri.Scheme}://{homepageUri.Host}:50051/{uploadResponse.Id}");
    }
}
