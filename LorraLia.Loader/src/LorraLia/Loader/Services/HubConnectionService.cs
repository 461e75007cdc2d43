/*
 * Wraps a hub server for the loader: it connects through a gateway, logs users in, fetches
 * assembly keys, and shares serialized aura property sets by storing them and fetching them back
 * by ID. Gateway calls are synchronous, so each one is pushed onto the thread pool with Task.Run,
 * while the API client's calls are awaited directly. Submitting returns a link built from the hub
 * address and the ID the hub returns, and fetching reads that ID back out of the link's query
 * string, so the two methods must keep the same link format. Connection state comes from the
 * injected connection monitor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorraLia.Loader.Api;
using LorraLia.Loader.Security;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Security;
using LorraLia.Loader.Shared.Services;
using LorraLia.Shared;
using log4net;
using PoeShared.Modularity;
using PoeShared.Scaffolding;

namespace LorraLia.Loader.Services;

internal sealed class HubConnectionService : DisposableReactiveObject, IHubService
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(HubConnectionService));
    /// <summary>
    /// Falls back to a resolved string when the assembly carries no version.
    /// </summary>
    private static readonly string ClientVersion = typeof(HubApiClient).Assembly.GetName().Version?.ToString() ?? StringResolver.Resolve(38991);
    private readonly IConnectionMonitor AuthProvider;
    private readonly IHubGateway hubGateway;
    private readonly IHardwareIdProvider HardwareIdGenerator;
    private readonly IConfigSerializer Serializer;
    private readonly IPasswordHasher Sha256Hasher;
    private readonly HubApiClient Api;
    public string HubAddress { get; }

    public HubConnectionService(IConnectionMonitor authProvider,
        IHubGateway hubGateway,
        IHardwareIdProvider hardwareIdGenerator,
        IConfigSerializer serializer,
        IPasswordHasher sha256Hasher,
        ILoaderConfiguration hubAddressProvider,
        HubApiClient plusApi)
    {
        AuthProvider = authProvider;
        this.hubGateway = hubGateway;
        HardwareIdGenerator = hardwareIdGenerator;
        Serializer = serializer;
        Sha256Hasher = sha256Hasher;
        Api = plusApi;
        HubAddress = hubAddressProvider.HubAddress;
    }

    /// <summary>
    /// The cast throws InvalidCastException if the injected monitor does not also implement
    /// IConnectionInfo.
    /// </summary>
    public ConnectionState ConnectionState => ((IConnectionInfo)AuthProvider).State;

    public async Task Connect()
    {
        Log.Info(StringResolver.Resolve(38983));
        await Task.Run(() => hubGateway.Connect());
    }

    public async Task<Uri> SubmitProperties(IAuraProperties[] properties, string? username)
    {
        Log.Debug($"Submitting {properties.Length} auras to hub {HubAddress}");
        var response = await Api.Store(new ConfigUploadRequest
        {
            Content = Serializer.Serialize(properties),
            Username = username,
            ClientVersion = HubApiClient.ClientVersion,
        });
        Log.Debug($"Received submission response: {response.DumpToTextRaw()}");
        // Without an ID the returned link could not be fetched again, so the submission is treated
        // as failed.
        if (string.IsNullOrEmpty(response.Id))
        {
            throw new ApplicationException($"Hub didn't return Public ID, hub address: {HubAddress}");
        }

        // Only the scheme and host of HubAddress are kept, so any port or path in it is dropped,
        // and the ID goes into the id query parameter.
        return new Uri($"{new Uri(HubAddress).Scheme}://{new Uri(HubAddress).Host}/?id={response.Id}");
    }

    public async Task<IAuraProperties[]?> UploadProperties(Uri uri)
    {
        // Takes the text after the last '=' in the query, so a query of "?id=abc" yields "abc",
        // which matches the link SubmitProperties builds.
        var response = await Api.Fetch(uri.Query.Trim('?').Split('=').Last());
        return await Task.Run(() => Serializer.Deserialize<IAuraProperties[]>(response.Content));
    }

    public async Task<AuthToken> Authenticate(string user, string password)
    {
        return await Task.Run(() =>
        {
            var request = new LoginRequest
            {
                User = user,
                PasswordHash = Sha256Hasher.GetSha256Hash(password),
                EnvironmentInfo = new EnvironmentInfo
                {
                    FrameworkVersion = Environment.Version.ToString(),
                    OsVersion = Environment.OSVersion.ToString(),
                    MachineName = Environment.MachineName,
                    HardwareId = HardwareIdGenerator.Id,
                    ClientVersion = ClientVersion
                }
            };
            {
                Log.Debug($"Sending authentication request for user {user}");
            }
            return hubGateway.Login(request);
        });
    }

    public async Task<IDictionary<string, string>> GetAssemblyKeys()
    {
        var response = await Task.Run(() => hubGateway.GetServerKey(new ServerKeyRequest { ClientVersion = ClientVersion }));
        // A missing key map becomes an empty dictionary, so callers never get null.
        return response.AssemblyKeyByName?.ToDictionary(x => x.Key, x => x.Value) ?? new Dictionary<string, string>();
    }
}
