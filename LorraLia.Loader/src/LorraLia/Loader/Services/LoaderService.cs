/*
 * Links a hub connection and a license API so callers can get a license page link, assembly keys
 * and a login result. Handshake and login go through connectionManager as blocking calls wrapped
 * in Task.Run, while the license page call awaits licenseApi directly. Outgoing requests carry a
 * client version, and the login adds runtime, OS, machine name and the id from hardwareIdProvider.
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
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;

namespace LorraLia.Loader.Services
{
    internal sealed class LoaderService : DisposableReactiveObject, ILoaderService
    {
        private static readonly IFluentLog Log = typeof(LoaderService).PrepareLogger();
        /// <summary>
        /// Set once per process; the literal is used only when the assembly reports no version.
        /// </summary>
        private static readonly string ClientVersion = typeof(LoaderApiClient).Assembly.GetName().Version?.ToString() ?? "2.0.12";
        
        private readonly HubConnectionBase hubProxy;
        private readonly IHubClient connectionManager;
        private readonly IConfigSerializer configSerializer;
        private readonly PasswordHasher rsaProvider;
        private readonly LoaderApiClient licenseApi;
        private readonly IMachineIdProvider hardwareIdProvider;
        private readonly string hubAddress;

        public string HubAddress => hubAddress;

        /// <summary>
        /// Reads State through a cast of hubProxy on each access, so it reflects the live
        /// connection.
        /// </summary>
        public ConnectionState ConnectionState => ((HubConnectionState)hubProxy).State;

        private void ProceedConnection()
        {
            connectionManager.Connect();
        }
        
        private HandshakeResponse PerformHandshake()
        {
            var request = new HandshakeRequest()
            {
                ClientVersion = ClientVersion
            };
            return connectionManager.Handshake(request);
        }
        
        /// <summary>
        /// A null orderedAuras throws at the Length read in the log line, before any request is
        /// built.
        /// </summary>
        public async Task<Uri> GetLicensePageUri(IAuraProperties[] orderedAuras, string username)
        {
            Log.Debug($"[{nameof(LoaderService)}] Getting license page url for {orderedAuras.Length} elements (urls: {HubAddress})");

            var request = new ApiRequest()
            {
                Content = configSerializer.Serialize(orderedAuras),
                Username = username,
                ClientVersion = LoaderApiClient.ClientVersion
            };
            var response = await licenseApi.GetLicensePage(request);
            Log.Debug($"[{nameof(LoaderService)}] License page URI response:\n{response.DumpToTextRaw()}");
            // A null or empty Id means no page was issued, so it throws instead of building a
            // link.
            if (string.IsNullOrEmpty(response.Id))
            {
                throw new ApplicationException($"Failed to request license URL from service {HubAddress}");
            }
            
            var clickableRoot = new Uri(HubAddress);
            var res = new Uri($"{clickableRoot.Scheme}://{clickableRoot.Host}/page/license/{response.Id}");
            return res;
        }
        
        public async Task<IDictionary<string, string>> GetAssemblyKeys()
        {
            // Task.Run keeps the blocking handshake off the caller's thread.
            var response = await Task.Run(PerformHandshake);

            // A null key map gives an empty dictionary instead of null.
            return response.AssemblyKeyByName?.ToDictionary(x => x.Key, x => x.Value) ?? new Dictionary<string, string>();
        }

        public async Task<LoginResult> RequestLicense(string user, string password)
        {
            Log.Debug($"[{nameof(LoaderService)}] Requesting license, user: {user}, server: {HubAddress}");
            
            return await Task.Run(() =>
            {
                var request = new LoginRequest()
                {
                    User = user,
                    PasswordHash = rsaProvider.Encrypt(password),
                    EnvironmentInfo = new EnvironmentInfo()
                    {
                        FrameworkVersion = Environment.Version.ToString(),
                        OsVersion = Environment.OSVersion.ToString(),
                        MachineName = Environment.MachineName,
                        HardwareId = hardwareIdProvider.Id,
                        ClientVersion = ClientVersion
                    }
                };
                // The log shows the user and environment but leaves out the password field.
                Log.Debug($"[{nameof(LoaderService)}] Requesting license, user: {request.User}, environment:\n{request.EnvironmentInfo}");

                return connectionManager.Login(request);
            });
        }
    }
}
