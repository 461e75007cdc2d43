/*
 * Talks to the loader hub for restarts, the server's required-module list, uploads of assembly
 * schemas and signed-subscription requests. Synchronous calls on the API maintainer are wrapped in
 * Task.Run so async callers are not blocked, while the schema upload goes through the async API
 * client. Connection state is read live from the connector rather than cached.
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
using ConnectionState = LorraLia.Loader.Shared.Api.ConnectionState;

namespace LorraLia.Loader.Services
{
    internal sealed partial class ModuleFileService : DisposableReactiveObject, PropertyTransferService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ModuleFileService));

        private static readonly string ClientVersion = typeof(LoaderApiClient).Assembly.GetName().Version?.ToString() ?? "1.0.0.0";
        
        private readonly IGuaranteedConnector guaranteedConnector;
        private readonly IConfigSerializer configSerializer;
        private readonly IPasswordProvider passwordProvider;
        private readonly IHardwareIdDetector hardwareIdDetector;
        private readonly GrpcApiMaintainer grpcApiMaintainer;
        private readonly LoaderApiClient apiClient;
        private readonly string hubAddress;

        public string HubAddress => hubAddress;
        
        public ConnectionState ConnectionState => guaranteedConnector.State;
       
        private void RestartLoader()
        {
            grpcApiMaintainer.RestartApi();
        }

        public async Task Restart()
        {
            Log.Info(ResourceStrings.LookupText(28714));
            // Runs the synchronous restart on the thread pool, so the awaiting caller's thread
            // stays free while the API restarts.
            await Task.Run(RestartLoader);
        }

        private GetServerInfoResponse GetServerInfoImpl()
        {
            var parameters = new GetServerInfoRequest {ClientVersion = ClientVersion};
            return grpcApiMaintainer.GetServerInfo(parameters); 
        }

        public async Task<IDictionary<string, string>> GetServerRequiredModules()
        {
            var schemas = await Task.Run(GetServerInfoImpl);
            // Copies the server's key-by-name map into a new dictionary; when the response carries
            // no map, an empty dictionary is returned instead of null.
            return schemas.AssemblyKeyByName?.ToDictionary(x => x.Key, x => x.Value) ?? new Dictionary<string, string>();
        }

        public async Task<Uri> SaveAssemblySchemas(IAuraProperties[] assemblySchemas, string userName)
        {
            Log.Debug($"[PublishAssemblySchemas] Scripts: {assemblySchemas.Length} HubAddress: {HubAddress}");
            var request = new SaveAssemblySchemasRequest
            {
                Content = configSerializer.Serialize(assemblySchemas),
                Username = userName,
                ClientVersion = LoaderApiClient.ClientVersion
            };
            var result = await apiClient.SaveAssemblySchemas(request);
            Log.Debug($"[PublishAssemblySchemas] Save reslt: {result.DumpToTextRaw()}");
            // A response without an ID leaves nothing to build a download link from, so the upload
            // is treated as failed.
            if (string.IsNullOrEmpty(result.Id))
            {
                throw new ApplicationException($"Could not get ID for uploaded content, hubAddress: {HubAddress}");
            }

            var host = new Uri(HubAddress);
            // Keeps only the scheme and host of the hub address, so any port or path in it is
            // dropped from the download URI, and appends the returned ID.
            var uri = new Uri($"{host.Scheme}://{host.Host}/api/Download/{result.Id}");
            return uri;
        }

        private SignedSubscriptionResponse RetrieveSubscription(string username, string password)
        {
            var @params = new SignedSubscriptionRequest
            {
                User = username,
                PasswordHash = passwordProvider.HashPassword(password),
                EnvironmentInfo =  new EnvironmentInfo
                {
                    FrameworkVersion = Environment.Version.ToString(),
                    OsVersion = Environment.OSVersion.ToString(),
                    MachineName = Environment.MachineName,
                    HardwareId = hardwareIdDetector.Id,
                    ClientVersion = ClientVersion,
                }
            };
            Log.Debug($"Requesting Subscription with params: User: {@params.User}, EnvironmentInfo: {@params.EnvironmentInfo}");
            return grpcApiMaintainer.GetSignedSubscription(@params);
        }
    }
}
