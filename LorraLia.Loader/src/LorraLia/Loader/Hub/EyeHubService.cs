/*
 * Handles login and the sharing of aura settings through the data server's REST API, and
 * republishes the hub client's channel state. The constructor builds one REST client rooted at the
 * configured hub URI's scheme and authority, and every call goes through it. Uploads serialize the
 * auras into a share and return a link built from that same root. Downloads take the link's last
 * path segment as the share id and deserialize its content.
 */
using System;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using DynamicData.Binding;
using LorraLia.Loader.Prism;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Security;
using LorraLia.Shared;
using Grpc.Core;
using log4net;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using RestEase;

namespace LorraLia.Loader.Hub
{
    internal sealed class EyeHubService : DisposableReactiveObject, IEyeHubService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(EyeHubService));
        
        private readonly IEyeHubClient client;
        private readonly IConfigSerializer configSerializer;
        private readonly ICryptoTransformProcessor cryptoTransformProcessor;
        private readonly IEyeServerApi eyeServerApi;

        public EyeHubService(
            IEyeHubClient client,
            IConfigProvider<PlusLoaderConfig> configProvider,
            IConfigSerializer configSerializer,
            ICryptoTransformProcessor cryptoTransformProcessor)
        {
            Log.Debug($"[HubConnectionStatus..ctor] DataServer configuration: {configProvider.ActualConfig.DumpToTextRaw()}");
            HubAddress = configProvider.ActualConfig.HubConnection.Uri;
            this.client = client;
            this.configSerializer = configSerializer;
            this.cryptoTransformProcessor = cryptoTransformProcessor;
            
            var restApiUri = new Uri(HubAddress);
            var restApiBasePath = restApiUri.Scheme + "://" + restApiUri.Authority;
            eyeServerApi = RestClient.For<IEyeServerApi>(restApiBasePath);

            // Raises change notification for ConnectionState whenever the client's State changes;
            // the subscription is added to Anchors, so it is released when this service is
            // disposed.
            this.RaiseWhenSourceValue(
                    x => x.ConnectionState,
                    client,
                    x => x.State)
                .AddTo(Anchors);
        }

        public string HubAddress { get; }

        public ChannelState ConnectionState => client.State;

        public async Task<AuthenticationResponse> PerformLogin(string username, string password)
        {
            Log.Info($"Initializing connection to DataServer as {username}...");

            try
            {
                // Only the hash from cryptoTransformProcessor is sent, never the plain password;
                // the environment details are flattened into one string by the anonymous type's
                // ToString.
                var request = new AuthenticationRequest()
                {
                    Username = username,
                    PasswordHash = cryptoTransformProcessor.ComputeHash(password),
                    EnvironmentInfo = new
                    {
                        Environment.UserName, 
                        Environment.MachineName, 
                        Environment.Version, 
                        Environment.OSVersion
                    }.ToString(),
                    ClientVersion = IEyeServerApi.ClientVersion
                };
                Log.Debug($"Sending Authentication request for user {request.Username}, client version: {request.ClientVersion}");

                var response = await eyeServerApi.Login(request);
                Log.Debug($"Authentication response for user {request.Username}: {response}");
                
                return response;
            }
            catch (ApiException e)
            {
                // Only REST API errors are logged here, with the server's response body, and then
                // rethrown unchanged; any other exception reaches the caller without this log
                // entry.
                Log.Warn($"Failed to interact with DataServer REST API: {e.Content}", e);
                throw;
            }
        }
        
        public async Task<Uri> UploadProperties(string username, IAuraProperties[] data)
        {
            Log.Debug($"Uploading data({data.Length} auras) {HubAddress}...");
            var request = new CreateShareRequest() { Content = configSerializer.Serialize(data), Username = username, ClientVersion = IEyeServerApi.ClientVersion };
            var response = await eyeServerApi.CreateShare(request);
            Log.Debug($"Upload response: {response.DumpToTextRaw()}");

            // A null or empty Id cannot form a link, so the upload fails here instead of returning
            // an unusable URI.
            if (string.IsNullOrEmpty(response.Id))
            {
                throw new ApplicationException($"Failed to retrieve correct ShareId from {HubAddress}");
            }

            var restApiUri = new Uri(HubAddress);
            var shareUri = restApiUri.Scheme + "://" + restApiUri.Authority + $"/share/{response.Id}";
            return new Uri(shareUri);
        }

        public async Task<IAuraProperties[]> DownloadProperties(Uri uri)
        {
            Log.Debug($"Downloading data from {uri}...");
            
            var shareId = uri.Segments.Last();
            var response = await eyeServerApi.FindShare(shareId);
            Log.Debug($"Download response: {response.DumpToTextRaw()}");
            
            // Deserialization runs on a thread-pool thread, keeping the calling thread free while
            // the content is parsed.
            var responseContent = await Task.Run(() => configSerializer.Deserialize<IAuraProperties[]>(response.Content));
            Log.Debug($"Deserialized auras: {responseContent.DumpToTextRaw()}");

            return responseContent;
        }
    }
}
