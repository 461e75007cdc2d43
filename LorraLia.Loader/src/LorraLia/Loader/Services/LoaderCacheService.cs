/*
 * Implements IHubConnection on top of the loader connection and the licence service. The
 * constructor subscribes to the connection's address and state and mirrors them into observable
 * properties, recording when the connection was last seen in a non-disconnected state. Licence
 * activation, session clearing and module-key lookup go through the licence service, and each
 * request carries this assembly's version. Crash reports go over REST to the hub instead.
 * Subscriptions are held in Anchors, so they end when the object is disposed.
 */
using System;
using System.Threading.Tasks;
using ReactiveUI;
using LorraLia.Loader.Api;
using LorraLia.Loader.Services;
using LorraLia.Loader.Shared.Api;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PropertyBinder;

namespace LorraLia.Loader.Services
{
    internal sealed class LoaderCacheService : DisposableReactiveObject, IHubConnection
    {
        private static readonly IFluentLog Log = typeof(LoaderCacheService).PrepareLogger();
        /// <summary>
        /// If the assembly has no version, an empty string is sent as the client version.
        /// </summary>
        private static readonly string LoaderVersion = typeof(LoaderCacheService).Assembly.GetName().Version?.ToString() ?? string.Empty;
        private readonly IClock clock;
        private readonly LorraLia.Loader.Shared.Services.ILoaderConnection loaderConnection;
        private readonly ILicenseService licenseService;
        private readonly IIdentifiable identity;
        private readonly LorraLia.Loader.Shared.Security.ISecurityProvider securityProvider;
        private readonly LorraLia.Loader.Shared.Api.MetadataKey metadataKey;
        private readonly PoeShared.Modularity.IConfigProvider<LorraLia.Loader.Prism.PlusLoaderConfig> configProvider;
        private static readonly Binder<LoaderCacheService> Binder;

        private string hubAddress;

        public LoaderCacheService(
            IClock clock,
            LorraLia.Loader.Shared.Services.ILoaderConnection loaderConnection,
            ILicenseService licenseService,
            IIdentifiable identity,
            PoeShared.Modularity.IConfigProvider<LorraLia.Loader.Prism.PlusLoaderConfig> configProvider)
        {
            this.clock = clock;
            this.loaderConnection = loaderConnection;
            this.licenseService = licenseService;
            this.identity = identity;
            this.configProvider = configProvider;

            // WhenAnyValue emits the current value on subscribe, so HubAddress and ConnectionState
            // are already filled in when the constructor returns.
            loaderConnection.WhenAnyValue(x => x.Address)
                .Subscribe(x => RaiseAndSetIfChanged(ref hubAddress, x, nameof(HubAddress)))
                .AddTo(Anchors);
            loaderConnection.WhenAnyValue(x => x.State)
                .Subscribe(HandleConnectionState)
                .AddTo(Anchors);
        }

        /// <summary>
        /// Signs in to the licensing server; the licence it answers with is the one returned.
        /// </summary>
        public Task<Standard.Licensing.License> ActivateLicense(string username, string password)
        {
            // The hardware id ties the requested licence to this machine's identity.
            var credentials = new LorraLia.Loader.Api.UserCredentials
            {
                Username = username,
                Password = password,
                HardwareId = identity.Id,
                ClientVersion = LoaderVersion
            };
            return licenseService.RequestLicense(credentials);
        }

        /// <summary>
        /// Connects without a user: any earlier session is dropped.
        /// </summary>
        public Task ConnectAsync()
        {
            return ClearSession();
        }

        /// <summary>
        /// The module keys come with the profile of the signed-in user.
        /// </summary>
        public async Task<System.Collections.Generic.IDictionary<string, string>> GetAssemblyKeys()
        {
            var profile = await RequestProfile();
            // The profile's map is copied into a new dictionary, so callers can change the result
            // without touching the reply.
            return new System.Collections.Generic.Dictionary<string, string>(profile.AssemblyKeyByName);
        }

        /// <summary>
        /// The crash report file goes to the hub's REST API, at the scheme and authority of the hub
        /// connection's address (as EyeHubService reaches the hub), not the licensing channel's.
        /// </summary>
        public async Task<ReportUploadResponse> SendException(System.IO.FileInfo file)
        {
            // The Uri constructor throws if the configured string is not an absolute URI. Only the
            // scheme, host and port are kept, so any path in the config is dropped.
            var hubUri = new Uri(configProvider.ActualConfig.HubConnection.Uri);
            // The stream stays open until the upload has been awaited, and is disposed afterwards.
            await using var report = file.OpenRead();
            return await RestEase.RestClient.For<IEyeServerApi>(hubUri.Scheme + "://" + hubUri.Authority).UploadReport(report);
        }

        private void HandleConnectionState(ConnectionState state)
        {
            // This runs before the field is updated, so the message shows the old and new states.
            Log.Debug(() => $"Connection state: {connectionState} => {state}");
            RaiseAndSetIfChanged(ref connectionState, state, nameof(ConnectionState));
            // Any state other than Disconnected counts as connected, so the timestamp moves to now
            // and the elapsed time below comes out as zero.
            if (state != ConnectionState.Disconnected)
            {
                RaiseAndSetIfChanged(ref lastConnectionTimestamp, clock.UtcNow, nameof(LastConnectionTimestamp));
            }
            // Elapsed time is only recomputed on a state change. After a disconnect it stays
            // frozen at the gap measured then. If no connected state has ever been seen, the
            // timestamp is still default(DateTime), which makes the gap very large.
            RaiseAndSetIfChanged(ref timeElapsedSinceLastConnection, clock.UtcNow - lastConnectionTimestamp, nameof(TimeElapsedSinceLastConnection));
        }
        public string HubAddress
        {
            get => hubAddress;
        }

        private ConnectionState connectionState;
        public ConnectionState ConnectionState
        {
            get => connectionState;
        }

        private DateTime lastConnectionTimestamp;
        public DateTime LastConnectionTimestamp
        {
            get => lastConnectionTimestamp;
        }

        private TimeSpan timeElapsedSinceLastConnection;
        public TimeSpan TimeElapsedSinceLastConnection
        {
            get => timeElapsedSinceLastConnection;
        }

        private Task ClearSession()
        {
            return licenseService.ClearSession();
        }

        private Task<LorraLia.Loader.Api.ProfileReply> RequestProfile()
        {
            var request = new LorraLia.Loader.Api.ProfileRequest { ClientVersion = LoaderVersion };
            return licenseService.RequestToken(request);
        }
    }
}
