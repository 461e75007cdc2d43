/*
 * Service code that logs in to a remote loader backend, fetches keys per assembly, deserializes
 * aura lists, and uploads serialized auras to a hub to get a share address. Blocking loaderApi
 * calls and serializer work run inside Task.Run, so callers can await them. The hub upload goes
 * through hubApiClient, while connecting, login and key requests go through loaderApi.
 * LoaderVersion is set once in the static constructor and is sent with both login and key
 * requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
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
    internal sealed class LoaderHubService : DisposableReactiveObject, ILoaderHubService
    {
        private static readonly ILog Log;
        private static readonly string LoaderVersion;
        private readonly IConnectionStateSource connectionStateSource;
        private readonly ILoaderApi loaderApi;
        private readonly IHardwareIdProvider hardwareIdProvider;
        private readonly IConfigSerializer configSerializer;
        private readonly IPasswordHasher passwordHasher;
        private readonly HubApiClient hubApiClient;
        private readonly string hubAddress;

        public string HubAddress => hubAddress;

        /// <summary>
        /// This works only if the injected IConnectionStateSource is a ConnectionStateSource; any
        /// other implementation makes the cast throw InvalidCastException.
        /// </summary>
        public ConnectionState ConnectionState => ((ConnectionStateSource)connectionStateSource).State;

        static LoaderHubService()
        {
            Log = LogManager.GetLogger(typeof(LoaderHubService));
            // If the HubApiClient assembly has no version, a fixed resource string is used, so
            // LoaderVersion is never null.
            LoaderVersion = (typeof(HubApiClient).Assembly.GetName().Version?.ToString() ?? ResourceStrings.GetString(18519));
        }

        private void Connect()
        {
            loaderApi.pkufiniwnm();
        }

        private async Task<Uri> BuildHubUriAsync(IAuraProperties[] auras, string userName)
        {
            Log.Debug(string.Format(ResourceStrings.GetString(18636), auras.Length, HubAddress));
            var request = new HubAuraRequest
            {
                Content = configSerializer.Serialize(auras),
                Username = userName,
                ClientVersion = HubApiClient.ipouhqlfoh,
            };
            // The hub must return a non-empty Id; without one, no address can be built and the
            // method throws.
            HubAuraResponse response = await hubApiClient.bcvotrnmdg(request);
            Log.Debug(ResourceStrings.GetString(18669) + response.DumpToTextRaw());
            if (string.IsNullOrEmpty(response.Id))
            {
                throw new ApplicationException(ResourceStrings.GetString(18587) + HubAddress);
            }
            // The returned address keeps only the scheme and host of HubAddress, joined with
            // resource strings and the response Id. Any port or path in HubAddress is dropped.
            var uri = new Uri(HubAddress);
            var svjAddress = new Uri(
                uri.Scheme
                + ResourceStrings.GetString(18608)
                + uri.Host
                + ResourceStrings.GetString(18604)
                + response.Id);
            return svjAddress;
        }
        
        private async Task InitializeAsync()
        {
            Log.Info(ResourceStrings.GetString(18511));
            // Connect blocks, so it runs on a thread-pool thread to keep the caller responsive.
            await Task.Run(Connect);
        }
        
        private async Task<LorraLia.Shared.IAuraProperties[]> DeserializeAurasAsync(AuraListResponse response)
        {
            var result = await Task.Run(() => configSerializer.Deserialize<IAuraProperties[]>(response.Content));
            return result;
        }

        private async Task<LoginResult> LoginAsync(string userName, string password)
        {
            // Password hashing, request building and the blocking login call all run together on a
            // thread-pool thread.
            return await Task.Run(() =>
            {
                var request = new LoginRequest
                {
                    User = userName,
                    PasswordHash = passwordHasher.jxlgkyecua(password),
                    EnvironmentInfo = new EnvironmentInfo
                    {
                        FrameworkVersion = Environment.Version.ToString(),
                        OsVersion = Environment.OSVersion.ToString(),
                        MachineName = Environment.MachineName,
                        HardwareId = hardwareIdProvider.Id,
                        ClientVersion = LoaderVersion,
                    },
                };
                Log.Debug(string.Format(ResourceStrings.GetString(18547), request.User));
                return loaderApi.pkufiniwnn(request);
            });
        }

        private AssemblyKeysResponse RequestAssemblyKeys()
        {
            var request = new AssemblyKeysRequest();
            // The server receives the same LoaderVersion that login sends.
            request.ClientVersion = LoaderVersion;
            return loaderApi.pkufiniwnl(request);
        }

        private async Task<IDictionary<string, string>> FetchAssemblyKeysAsync()
        {
            var response = await Task.Run(RequestAssemblyKeys);
            // A null key map gives an empty dictionary instead of null. ToDictionary throws
            // ArgumentException if two entries share a key.
            return response.AssemblyKeyByName?.ToDictionary(x => x.Key, x => x.Value) ?? new Dictionary<string, string>();
        }
    }
}
