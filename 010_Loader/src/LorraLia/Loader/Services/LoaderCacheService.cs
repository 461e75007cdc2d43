using System;
using System.Threading.Tasks;
using LorraLia.Loader.Api;
using LorraLia.Loader.Services;
using LorraLia.Loader.Shared.Api;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PropertyBinder;

namespace LorraLia.Loader.Services
{
    /// <summary>
    /// Background service that holds the licensing hub link; exposes hub address, connection state
    /// and timing, and forwards session and profile calls to the licence service.
    /// </summary>
    internal sealed class LoaderCacheService : DisposableReactiveObject, IHubConnection
    {
        private static readonly IFluentLog Log;
        private static readonly string LoaderVersion;
        private readonly IClock clock;
        private readonly LorraLia.Loader.Shared.Services.ILoaderConnection loaderConnection;
        private readonly ILicenseService licenseService;
        private readonly IIdentifiable identity;
        private readonly LorraLia.Loader.Shared.Security.ISecurityProvider securityProvider;
        private readonly LorraLia.Loader.Shared.Api.MetadataKey metadataKey;
        private static readonly Binder<LoaderCacheService> Binder;

        private readonly string hubAddress;
        public string HubAddress
        {
            get => hubAddress;
        }

        private ConnectionState connectionState;
        public ConnectionState ConnectionState
        {
            get => connectionState;
        }

        /// <summary>
        /// Stays default until a connection has been recorded.
        /// </summary>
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

        /// <summary>
        /// Ends the current session by delegating to the licence service; the returned task carries
        /// any failure to the caller.
        /// </summary>
        private Task ClearSession()
        {
            return licenseService.ClearSession();
        }

        private Task<LorraLia.Loader.Api.ProfileReply> RequestProfile()
        {
            // The request carries only the loader's own version, so the profile returned is chosen
            // for this client build.
            var request = new LorraLia.Loader.Api.ProfileRequest { ClientVersion = LoaderVersion };
            return licenseService.RequestToken(request);
        }
    }
}
