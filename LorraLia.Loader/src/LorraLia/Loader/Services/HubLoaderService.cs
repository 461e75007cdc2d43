/*
 * Connects the loader to a hub over two channels: a gateway for setup, hub info and login, and an
 * API client for uploading and downloading aura sets. Blocking gateway calls and deserialization
 * run on the thread pool through Task.Run, so callers get awaitable tasks. A static constructor
 * fixes the client version once per process, and hub-info and login requests send it.
 */
#nullable enable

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

namespace LorraLia.Loader.Services
{
    internal sealed class HubLoaderService : DisposableReactiveObject, ILoaderService
    {
        private static readonly ILog Log;
        /// <summary>
        /// Taken from the version of the assembly that holds HubApiClient; a resource string is
        /// used when that assembly has no version.
        /// </summary>
        private static readonly string LoaderVersion;
        private readonly IConnectionStateSource connectionStateSource;
        private readonly ILoaderGateway loaderGateway;
        private readonly IHardwareIdProvider hardwareIdProvider;
        private readonly IConfigSerializer configSerializer;
        private readonly IPasswordHasher passwordHasher;
        private readonly HubApiClient hubApiClient;
        private readonly string hubAddress;

        public string HubAddress => hubAddress;

        /// <summary>
        /// Casts to the concrete ConnectionStateSource, so an injected source of any other type
        /// throws InvalidCastException here.
        /// </summary>
        public ConnectionState ConnectionState => ((ConnectionStateSource)connectionStateSource).State;

        static HubLoaderService()
        {
            var logger = LogManager.GetLogger(typeof(HubLoaderService));
            Log = logger;
            var assemblyName = typeof(HubApiClient).Assembly.GetName();
            var version = assemblyName.Version;
            var versionText = version?.ToString();
            if (versionText == null)
            {
                versionText = StringResources.GetString(26670);
            }
            LoaderVersion = versionText;
        }

        public async Task Initialize()
        {
            Log.Info(StringResources.GetString(26662));
            await Task.Run(InitializeGateway);
        }

        public async Task<IDictionary<string, string>?> LoadAssemblyKeys()
        {
            var content = await Task.Run(RequestHubInfo);
            // A missing AssemblyKeyByName yields an empty dictionary, so this path never returns
            // null even though the signature allows it.
            return content.AssemblyKeyByName?.ToDictionary(x => x.Key, x => x.Value) ?? new Dictionary<string, string>();
        }

        public async Task<LoginResult> Login(string username, string password)
        {
            return await Task.Run(() =>
            {
                // Only the hash of the password goes into the request, together with machine
                // details and the hardware id.
                var authRequest = new LoginRequest
                {
                    User = username,
                    PasswordHash = passwordHasher.Hash(password),
                    EnvironmentInfo = new EnvironmentInfo()
                    {
                        FrameworkVersion = Environment.Version.ToString(),
                        OsVersion = Environment.OSVersion.ToString(),
                        MachineName = Environment.MachineName,
                        HardwareId = hardwareIdProvider.Id,
                        ClientVersion = LoaderVersion,
                    }
                };

                Log.Debug($"Using grpc endpoint for auth: {authRequest.User}");
                return loaderGateway.Login(authRequest);
            });
        }

        private void InitializeGateway()
        {
            loaderGateway.Initialize();
        }

        private HubInfoResponse RequestHubInfo()
        {
            var request = new HubInfoRequest {ClientVersion = LoaderVersion};
            return loaderGateway.GetHubInfo(request);
        }

        public async Task<Uri> ShareAuras(IAuraProperties[] auras, string username)
        {
            Log.Debug($"Posting update with {auras.Length} auras, hub: {HubAddress}");
            // The version sent here is HubApiClient.ClientVersion, not the LoaderVersion used by
            // the gateway requests.
            var request = new AurasUploadRequest
            {
                Content = configSerializer.Serialize(auras),
                Username = username,
                ClientVersion = HubApiClient.ClientVersion
            };
            var response = await hubApiClient.UploadAuras(request);
            Log.Debug($"Received share response: {response.DumpToTextRaw()}");
            // A null or empty id is treated as a failed upload, whatever else the response holds.
            if (string.IsNullOrEmpty(response.Id))
            {
                throw new ApplicationException($"Could not share profile on {HubAddress}");
            }
            
            var hubUri = new Uri(HubAddress);
            // The link keeps only the scheme and host of HubAddress, so any port or path in the
            // hub address is dropped and the id becomes the whole path; new Uri throws if
            // HubAddress is not an absolute URI.
            var sharedUri = new Uri($"{hubUri.Scheme}://{hubUri.Host}/{response.Id}");
            return sharedUri;
        }

        public async Task<IAuraProperties[]> LoadAuras(Uri uri)
        {
            var response = await hubApiClient.DownloadAuras(uri);
            // The downloaded content is deserialized on the thread pool, so a large aura set does
            // not block the caller.
            return await Task.Run(() => configSerializer.Deserialize<IAuraProperties[]>(response.Content));
        }
    }
}
