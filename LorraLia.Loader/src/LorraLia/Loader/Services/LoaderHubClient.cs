/*
 * Connects to a hub and exchanges aura configurations with it. The hub transport is started first,
 * then a version handshake returns per-assembly keys, and login sends a hashed password together
 * with machine details. Blocking transport calls and deserialization run on the thread pool
 * through Task.Run, while LoaderApi calls are awaited directly. Uploading serializes the auras and
 * turns the returned id into a feedback link built from the hub address; downloading reverses
 * this.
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
using PoeShared;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;

namespace LorraLia.Loader.Services;

internal sealed class LoaderHubClient : DisposableReactiveObject, ILoaderHubService
{
    private static readonly IFluentLog Log = typeof(LoaderHubClient).PrepareLogger();
    private static readonly string LoaderVersion = typeof(LoaderApi).Assembly.GetName().Version?.ToString() ?? "1.3.0.0";

    private readonly IAppLifetime appLifetime;
    private readonly IHubTransport hubTransport;
    private readonly IHardwareIdProvider hardwareIdProvider;
    private readonly IConfigSerializer configSerializer;
    private readonly IPasswordHasher passwordHasher;
    private readonly LoaderApi loaderApi;
    private readonly string hubAddress;
    
    public string HubAddress => hubAddress;
    /// <summary>
    /// Throws InvalidCastException if the injected lifetime is not a ConnectionStateSource.
    /// </summary>
    public ConnectionState ConnectionState => ((ConnectionStateSource)appLifetime).State;

    private async Task ConnectHubAsync()
    {
        Log.Info("Starting BootstrapperConnectionManager");
        await Task.Run(() => hubTransport.Start());
    }

    private async Task<IDictionary<string, string>> FetchAssemblyKeysAsync()
    {
        var backend = await Task.Run(() => hubTransport.DoConnectToBackend(new HandshakeRequest {ClientVersion = LoaderVersion}));
        // Copies the key map into a new dictionary, or returns an empty one when the backend sends
        // none.
        return backend.AssemblyKeyByName?.ToDictionary(x => x.Key, x => x.Value) ?? new Dictionary<string, string>();
    }

    private async Task<AuthenticationResult> LoginAsync(string userName, string password)
        => await Task.Run(() =>
        {
            // Only the hasher's Base64 output of the password goes into the request.
            var request = new LoginRequest
            {
                User = userName,
                PasswordHash = passwordHasher.GetBase64Key(password),
                EnvironmentInfo = new EnvironmentInfo
                {
                    FrameworkVersion = Environment.Version.ToString(),
                    OsVersion = Environment.OSVersion.ToString(),
                    MachineName = Environment.MachineName,
                    HardwareId = this.hardwareIdProvider.Id,
                    ClientVersion = LoaderVersion
                }
            };
            Log.Debug($"Request for user {request.User}: {request.EnvironmentInfo}");
            return hubTransport.PerformAuthentication(request);
        });

    private async Task<Uri> PublishAurasAsync(IAuraProperties[] auras, string userName)
    {
        Log.Debug($"Committing {auras.Length} aura(s) for user {this.HubAddress}");
        var response = await loaderApi.CommitAurasAsync(new UploadRequest
        {
            Content = configSerializer.Serialize(auras),
            Username = userName,
            ClientVersion = LoaderApi.ApiVersion
        });
        Log.Debug($"Received response: {response.DumpToTextRaw()}");
        // Without an id no feedback link can be built, so this path throws instead of returning.
        if (string.IsNullOrEmpty(response.Id)) 
            throw new ApplicationException($"Feedback URI not found in the server response for user:" +
                                           $" {HubAddress}");
        var hubUri = new Uri(HubAddress);
        return new Uri($"{hubUri.Scheme}://{hubUri.Host}/Feedback/{response.Id}");
    }

    private async Task<IAuraProperties[]> DownloadAurasAsync(Uri hubUri)
    {
        // The last path segment is used as the id: ".../Feedback/abc" gives "abc", but a trailing
        // slash stays in it as "abc/".
        var data = await loaderApi.GetVisualizationDataAsync(hubUri.Segments[^1]);
        return await Task.Run(() => configSerializer.Deserialize<IAuraProperties[]>(data.Content));
    }
}
