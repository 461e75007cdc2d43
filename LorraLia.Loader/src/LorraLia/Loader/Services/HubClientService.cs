/*
 * Authenticates the client against a remote key provider, logs users in, and syncs aura settings
 * to get a session-specific hub URI. Blocking provider calls run on the thread pool through
 * Task.Run, so the async methods do not hold up the caller. Authenticate and Login both send
 * LoaderVersion, which the static constructor computes once. LoadAssemblyKeys turns the response
 * map into a plain dictionary. ResolveHubUri joins parts of the configured hub address with the
 * session id that the sync call returns.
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
using Google.Protobuf.Collections;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;

namespace LorraLia.Loader.Services
{
    internal sealed class HubClientService : DisposableReactiveObject, IHubClientService
    {
        private static readonly IFluentLog Log;
        private static readonly string LoaderVersion;
        private readonly IAssemblyCatalog assemblyCatalog;
        private readonly AssemblyKeyProvider assemblyKeyProvider;
        private readonly IHardwareIdProvider hardwareIdProvider;
        private readonly IConfigSerializer configSerializer;
        private readonly IPasswordHasher passwordHasher;
        private readonly LoaderApi loaderApi;
        private readonly string hubAddress;

        public string HubAddress => hubAddress;

        /// <summary>
        /// The cast only succeeds when the injected catalog is a HubConnection. With any other
        /// implementation, this getter throws InvalidCastException.
        /// </summary>
        public ConnectionState ConnectionState => ((HubConnection) assemblyCatalog).State;

        static HubClientService()
        {
            Log = typeof(HubClientService).PrepareLogger();
            // An assembly with no version attribute gives a null Version. In that case the string
            // table fallback below is used, so LoaderVersion is never null.
            Version version = typeof(LoaderApi).Assembly.GetName().Version;
            string obj = version?.ToString();
            if (obj == null)
            {
                obj = StringTable.GetString(16294);
            }
            LoaderVersion = obj;
        }

        private void ConnectKeyProvider()
        {
            assemblyKeyProvider.Connect();
        }

        private async Task Connect()
        {
            Log.Info(StringTable.GetString(16302));
            // The key provider's Connect is synchronous, so it runs on a pool thread here and this
            // method can be awaited.
            await Task.Run(new Action(ConnectKeyProvider));
        }

        private AuthenticationResponse Authenticate()
        {
            AuthenticationRequest request = new AuthenticationRequest
            {
                ClientVersion = LoaderVersion
            };
            return assemblyKeyProvider.Authenticate(request);
        }

        private async Task<IDictionary<string, string>> LoadAssemblyKeys()
        {
            AuthenticationResponse response = await Task.Run(new Func<AuthenticationResponse>(Authenticate));
            MapField<string, string> assemblyKeyByName = response.AssemblyKeyByName;
            Dictionary<string, string> obj;
            // A response without a key map gives an empty dictionary rather than null, so callers
            // can enumerate the result without a null check.
            if (assemblyKeyByName == null)
            {
                obj = null;
            }
            else
            {
                obj = assemblyKeyByName.ToDictionary(pair => pair.Key, pair => pair.Value);
            }
            IDictionary<string, string> dictionary = obj;
            if (dictionary == null)
            {
                dictionary = new Dictionary<string, string>();
            }
            return dictionary;
        }

        private async Task<LicenseInfo> Login(string userName, string password)
        {
            return await Task.Run(() =>
            {
                LoginRequest val = new LoginRequest
                {
                    User = userName,
                    PasswordHash = passwordHasher.Hash(password),
                    EnvironmentInfo = new EnvironmentInfo
                    {
                        FrameworkVersion = Environment.Version.ToString(),
                        OsVersion = Environment.OSVersion.ToString(),
                        MachineName = Environment.MachineName,
                        HardwareId = hardwareIdProvider.Id,
                        ClientVersion = LoaderVersion
                    }
                };
                Log.Debug(string.Format(StringTable.GetString(16266), (object) val.User));
                return assemblyKeyProvider.Login(val);
            });
        }

        private async Task<Uri> ResolveHubUri(IAuraProperties[] auras, string userName)
        {
            // Logs the count of auras being sent and the target hub address before any
            // serialization or network work starts.
            Log.Debug(string.Format(StringTable.GetString(16175), (object) auras.Length, (object) hubAddress));
            AuraSyncRequest request = new AuraSyncRequest
            {
                Content = configSerializer.Serialize((object) auras),
                Username = userName,
                ClientVersion = LoaderApi.ApiVersion
            };
            HubSessionResponse response = await loaderApi.SyncAuras(request);
            Log.Debug(StringTable.GetString(16240) + response.DumpToTextRaw());
            // A null or empty session id means there is no hub to point at, so the method aborts
            // with an exception that names the configured hub address.
            if (string.IsNullOrEmpty(response.Id))
            {
                throw new ApplicationException(StringTable.GetString(16226) + hubAddress);
            }
            // new Uri throws UriFormatException if hubAddress is not an absolute URI.
            Uri hubUri = new Uri(hubAddress);
            // Only the scheme and host of hubAddress are kept. Its port and path are dropped, and
            // the response id is appended after the string table separators.
            Uri obj = new Uri(hubUri.Scheme + StringTable.GetString(16203) + hubUri.Host + StringTable.GetString(16207) + response.Id);
            return obj;
        }
    }
}
