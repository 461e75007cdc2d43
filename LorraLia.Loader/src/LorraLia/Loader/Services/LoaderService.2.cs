/*
 * Wraps a hub API client and a loader API in one service. It connects the client, logs in with a
 * hashed password plus runtime, machine and hardware details, lists the hub's assemblies, and
 * uploads or fetches serialized arrays of aura properties. Blocking work (connecting, login, hub
 * info and deserialization) runs on the thread pool through Task.Run so that callers can await it.
 * The version of the loader API assembly is sent as the client version with login and hub info
 * requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorraLia.Loader.Api;
using LorraLia.Loader.Security;
using LorraLia.Loader.Shared.Api;
using LorraLia.Shared;
using LorraLia.Loader.Shared.Security;
using LorraLia.Loader.Shared.Services;
using log4net;
using PoeShared;
using PoeShared.Modularity;
using PoeShared.Scaffolding;

namespace LorraLia.Loader.Services
{
    internal sealed class LoaderService : DisposableReactiveObject, ILoaderService
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(LoaderService));
		/// <summary>
		/// Falls back to fixed text when the assembly has no version, so login and hub info
		/// requests still carry a non-null client version.
		/// </summary>
		private static readonly string LoaderExactVersion = typeof(LoaderApi).Assembly.GetName().Version?.ToString() ??
            "Empty version";

        private readonly IHubConnection hubConnection;
        private readonly ILoaderApiClient apiClient;
        private readonly HardwareIdProvider hardwareIdProvider;
        private readonly IConfigSerializer configSerializer;
        private readonly PasswordHasher passwordHasher;
        private readonly LoaderApi loaderApi;
        private readonly string hubAddress;

        public LoaderService(
            IHubConnection hubConnection,
            ILoaderApiClient apiClient,
            HardwareIdProvider hardwareIdProvider,
            IConfigSerializer configSerializer,
            PasswordHasher passwordHasher,
            LoaderApi loaderApi)
        {
            this.hubConnection = hubConnection;
            this.apiClient = apiClient;
            this.hardwareIdProvider = hardwareIdProvider;
            this.configSerializer = configSerializer;
            this.passwordHasher = passwordHasher;
            this.loaderApi = loaderApi;
            hubAddress = "https://hub.example/";
        }

        public string HubAddress => hubAddress;

        /// <summary>
        /// Reads the state from the concrete HubConnection type, so the injected connection must be
        /// that type, or the cast throws InvalidCastException.
        /// </summary>
        public ConnectionState ConnectionState => ((HubConnection)hubConnection).State;

        public async Task PrepareClient()
        {
            Log.Info("Preparing loader client...");
            // Connect is a synchronous call, so it is moved to the thread pool to keep the caller
            // responsive.
            await Task.Run(ConnectClient);
        }
		
		public async Task<Uri> DownloadAssembly(IAuraProperties[] auraProperties, string userName)
		{
			Log.Debug($"Downloading {auraProperties.Length} from {HubAddress}...");
			var request = new AuraSyncRequest
			{
				Content = configSerializer.Serialize(auraProperties),
                Username = userName,
				ClientVersion = LoaderApi.Version,
			};
            
			var response = await loaderApi.DownloadAssembly(request);
			Log.Debug($"response obtained: {response.DumpToTextRaw()}");
			// A null or empty Id means the hub returned no stored entry. No link can be built from
			// it, so the call throws instead of returning a broken URI.
			if (string.IsNullOrEmpty(response.Id))
			{
				throw new ApplicationException("Failed to obtain hubResponse from hub: " + this.HubAddress);
            }
            var uri = new Uri(HubAddress);
            var url = $"{uri.Scheme}://{uri.Host}:5001/assembly/showApplication/{response.Id}";
            return new Uri(url);
        }
        
		public async Task<IAuraProperties[]> UploadApplication(Uri hubUri)
		{
			var assembliesResponse = await loaderApi.GetAuras(hubUri);
            // Deserializing the returned Content string runs on the thread pool, so a large
            // payload does not block the caller's context.
            var configurationResponse = await Task.Run(() => configSerializer.Deserialize<IAuraProperties[]>(assembliesResponse.Content));
            return configurationResponse;
        }

		public async Task<IDictionary<string, string>> QueryAssemblies()
		{
			var assembliesResponse = await Task.Run(GetHubInfo);

            // A null map gives an empty dictionary rather than null. ToDictionary builds a new
            // dictionary, so callers cannot change the hub response object through it.
            return assembliesResponse.AssemblyKeyByName?.ToDictionary(x => x.Key, x => x.Value) ?? new Dictionary<string, string>();
        }

        public async Task<AuthenticationResult> VerifyCredentials(string userName, string password)
        {
            var response = await Task.Run(() =>
            {
                // The request carries the password only as the hasher's secure hash, together with
                // the runtime, OS, machine name, hardware id and exact loader version.
                var validateTokenRequest = new LoginRequest
                {
                    User = userName,
                    PasswordHash = passwordHasher.ToSecureHash(password),
                    EnvironmentInfo = new EnvironmentInfo
                    {
                        FrameworkVersion = Environment.Version.ToString(),
                        OsVersion = Environment.OSVersion.ToString(),
                        MachineName = Environment.MachineName,
                        HardwareId = hardwareIdProvider.Id,
                        ClientVersion = LoaderExactVersion
                    }
                };
                Log.Debug($"Querying token request for user: {validateTokenRequest.User}");
                
                // The client's result is returned unchanged, so failures surface either in the
                // AuthenticationResult or as exceptions thrown by the client.
                return apiClient.Login(validateTokenRequest);
            });
          
            return response;
        }

        private void ConnectClient()
        {
            apiClient.Connect();
        }
		
		private HubInfo GetHubInfo()
		{
            var request = new HubInfoRequest
            {
                ClientVersion = LoaderExactVersion
            };

            return apiClient.GetHubInfo(request);
		}
	}
}
