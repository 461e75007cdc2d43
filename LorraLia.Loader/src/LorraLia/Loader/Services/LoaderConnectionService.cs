/*
 * Keeps a gRPC connection to a licensing server and exposes sign-in, licence validation, profile
 * requests and server-pushed streams over it. Each configured data source is turned into a new
 * channel by SetupChannel. Constructor subscriptions then map that channel to a client and combine
 * it with the session token to derive State. Unary calls go through ExecuteUnaryAsync, which fails
 * while no client exists; ExecuteWithTokenRefreshAsync adds one sign-in and one retry when the
 * token is refused. Every outgoing call gets the bearer token, version and locale from a per-call
 * credentials interceptor.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using LorraLia.Loader.Api;
using LorraLia.Loader.Prism;
using LorraLia.Loader.Remote;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Scaffolding;
using LorraLia.Loader.Shared.Services;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.Logging;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using PropertyBinder;
using ReactiveUI;
using Standard.Licensing;

namespace LorraLia.Loader.Services;

internal sealed partial class LoaderConnectionService : DisposableReactiveObject, ILicenseService, ILoaderConnection, ILoaderLicensing
{
        private static readonly Binder<LoaderConnectionService> Binder;
        /// <summary>
        /// Delay passed to RetryWithDelay when a server stream fails in ObserveStream.
        /// </summary>
        private static readonly TimeSpan RetryPeriod = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Keep-alive pings start after 20 s of idleness (twice this value), and each ping must be
        /// answered within 10 s.
        /// </summary>
        private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Upper bound on the sign-in inside ExecuteWithTokenRefreshAsync; if it runs longer,
        /// WaitAsync throws a TimeoutException and the original call is not repeated.
        /// </summary>
        private static readonly TimeSpan TokenRefreshTimeout = TimeSpan.FromSeconds(30);
        private readonly IScheduler scheduler;
        private readonly IClock clock;
        private readonly ILicenseSession session;
        private readonly ObservableAsPropertyHelper<License> license;
        private readonly ILoggerFactory loggerFactory;
        private readonly IConfigProvider<PlusLoaderConfig> configProvider;
        private readonly ObservableAsPropertyHelper<ConnectionState> state;
        /// <summary>
        /// Replaced whole by SetupChannel each time the data source changes; the setter's change
        /// notification drives the client, State and the open streams.
        /// </summary>
        private GrpcChannel activeChannel;
        /// <summary>
        /// Written only by the constructor's channel subscription, and null while there is no
        /// channel.
        /// </summary>
        private LoaderGrpcContract.LoaderGrpcContractClient activeClient;
        private readonly IFluentLog log;
        private string address;
        /// <summary>
        /// Read by the interceptor on every call, so a locale change applies to the next request
        /// without rebuilding the channel.
        /// </summary>
        private CultureInfo locale;
        
        
        private IFluentLog Log => log;

        public LoaderConnectionService(
            IClock clock,
            ILicenseSession session,
            IConfigProvider<PlusLoaderConfig> configProvider,
            [Unity.Dependency("BackgroundScheduler")] IScheduler scheduler)
        {
            this.clock = clock;
            this.session = session;
            this.configProvider = configProvider;
            this.scheduler = scheduler;
            log = typeof(LoaderConnectionService).PrepareLogger();
            // Channels built in SetupChannel receive this factory, so gRPC's own channel logging
            // produces no output.
            loggerFactory = Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance;

            license = session.WhenAnyValue(x => x.License).ToProperty(this, x => x.License).AddTo(Anchors);
            // Disconnected without a channel, Connected with one, Authorized once a token is held.
            state = this.WhenAnyValue(x => x.ActiveChannel)
                .CombineLatest(session.WhenAnyValue(x => x.Token), (channel, token) => channel == null ? ConnectionState.Disconnected : token == null ? ConnectionState.Connected : ConnectionState.Authorized)
                .ToProperty(this, x => x.State)
                .AddTo(Anchors);

            // A null channel maps to a null client, which makes ExecuteUnaryAsync throw and makes
            // the streams complete empty.
            this.WhenAnyValue(x => x.ActiveChannel)
                .Select(x => x == null ? null : CreateClient(x))
                .Subscribe(x => RaiseAndSetIfChanged(ref activeClient, x, nameof(ActiveClient)))
                .AddTo(Anchors);
            configProvider.ListenTo(x => x.Locale)
                .Subscribe(x => locale = x)
                .AddTo(Anchors);
            // Each new DataSource value rebuilds the channel; an invalid one is caught inside
            // SetupChannel and leaves the previous channel in use.
            configProvider.ListenTo(x => x.DataSource)
                .Subscribe(SetupChannel)
                .AddTo(Anchors);
        }

        /// <summary>
        /// Signs in with the credentials; the session keeps them with the token and licence the
        /// server answers with.
        /// </summary>
        public async Task<License> RequestLicense(UserCredentials credentials)
        {
            // Activation uses the plain path with no token refresh; if it throws, the session
            // keeps its earlier credentials, token and licence.
            var reply = await ActivateLicense(new ActivationRequest { Credentials = credentials });
            session.SetCredentials(credentials);
            session.SetToken(reply.Token);
            session.SetLicense(reply.License);
            // Returns the session's value after SetLicense rather than reply.License directly.
            return session.License;
        }

        private Task ResetSessionAsync()
        {
            // Clearing the token drops State from Authorized to Connected while a channel exists;
            // the channel itself is kept.
            session.ResetToken();
            session.ResetLicense();
            session.ResetCredentials();
            return Task.CompletedTask;
        }

        private async Task<T> ExecuteUnaryAsync<T>(string operationName, Func<LoaderGrpcContract.LoaderGrpcContractClient, AsyncUnaryCall<T>> func)
        {
            // Fails before any network attempt when no channel was built, for example after an
            // invalid data source URI.
            var client = ActiveClient ?? throw new InvalidOperationException($"Licensing client is not initialized yet, address: {Address}");
            Log.WithSuffix(operationName).Debug(() => "Sending request");
            // Server errors surface here as RpcException, which ExecuteWithTokenRefreshAsync
            // filters on.
            return await func(client).ResponseAsync;
        }

        /// <summary>
        /// When the server refuses the token, the stored credentials sign in once more (within
        /// TokenRefreshTimeout) and the call is repeated once.
        /// </summary>
        private async Task<T> ExecuteWithTokenRefreshAsync<T>(string operationName, Func<LoaderGrpcContract.LoaderGrpcContractClient, AsyncUnaryCall<T>> func)
        {
            try
            {
                return await ExecuteUnaryAsync(operationName, func);
            }
            catch (RpcException e) when (e.StatusCode == StatusCode.Unauthenticated && session.Credentials != null)
            {
                // Only Unauthenticated with stored credentials reaches this point; other errors,
                // or a refusal with no credentials, propagate unchanged.
                Log.WithSuffix(operationName).Warn("Token was refused, signing in again", e);
                // With no token, the interceptor sends the sign-in request without a stale
                // Authorization header.
                session.ResetToken();
                await RequestLicense(session.Credentials).WaitAsync(TokenRefreshTimeout);
                // A second failure propagates, including another Unauthenticated, so there is at
                // most one retry.
                return await ExecuteUnaryAsync(operationName, func);
            }
        }

        private IObservable<T> ObserveStream<T>(string streamName, Func<LoaderGrpcContract.LoaderGrpcContractClient, AsyncServerStreamingCall<T>> func)
        {
            // Defer reads ActiveClient at each subscription, so every retry uses the current
            // client; with no client the stream completes empty.
            return Observable.Defer(() => ActiveClient == null ? Observable.Empty<T>() : func(ActiveClient).ResponseStream.AsObservable())
                .Do(_ => { }, e => Log.WithSuffix(streamName).Warn("Stream failed", e))
                .RetryWithDelay(RetryPeriod);
        }

        
        public License License => license.Value;

        public GrpcChannel ActiveChannel
        {
            get => activeChannel;
            private set => RaiseAndSetIfChanged(ref activeChannel, value);
        }

        public LoaderGrpcContract.LoaderGrpcContractClient ActiveClient => activeClient;

        public ConnectionState State => state.Value;

        /// <summary>
        /// Holds the configured URI string as given, path included, although the channel uses only
        /// its scheme, host and port.
        /// </summary>
        public string Address
        {
            get => address;
            private set => RaiseAndSetIfChanged(ref address, value);
        }

        public CultureInfo Locale => locale;
        
        
        public IObservable<StateEvent> StateUpdates()
        {
            // Switch drops the previous client's stream when the client changes; a null client
            // yields an empty stream.
            return this.WhenAnyValue(v => v.ActiveClient)
                .Select(CreateStateStream)
                .Switch();
        }

        public Task<ApiResponse> SendLicenseRequest(ApiResponse request)
        {
            return ExecuteUnaryAsync(StringResources.GetString(36026), x => x.SendLicenseRequestAsync(request));
        }

        public Task<ActivationReply> ActivateLicense(ActivationRequest request)
        {
            return ExecuteUnaryAsync(StringResources.GetString(36022), x => x.ActivateLicenseAsync(request));
        }

        public IObservable<LicenseUpdate> SubscribeLicenseUpdates(LicenseUpdateRequest request)
        {
            // The token is combined in because the interceptor reads it only when a call starts.
            // After RequestLicense stores a new token, CombineLatest emits, Switch disposes the
            // old stream, and a new one opens with the new bearer header.
            var licenseChanged = Observable.CombineLatest(
                    this.WhenAnyValue(v => v.ActiveClient),
                    session.WhenAnyValue(x => x.Token),
                    (client, token) => new {client, token})
                .Select(x => x.client != null
                    ? ObserveStream(StringResources.GetString(32946) + request.ChannelId, client => client.SubscribeToLicenseUpdates(request))
                    : Observable.Empty<LicenseUpdate>())
                .Switch();

            return licenseChanged;
        }

        public Task<LicenseUpdate> ValidateLicense(LicenseValidationRequest request)
        {
            // Validation and profile calls use the refreshing path, unlike activation and
            // SendLicenseRequest.
            return ExecuteWithTokenRefreshAsync(StringResources.GetString(36006), x => x.ValidateLicenseAsync(request));
        }

        public Task<ProfileReply> RequestToken(ProfileRequest request)
        {
            return ExecuteWithTokenRefreshAsync(StringResources.GetString(36171), x => x.GetProfileAsync(request));
        }

        public Task ClearSession()
        {
            // The channel stays up, so State goes to Connected rather than Disconnected.
            return ResetSessionAsync();
        }

        private void SetupChannel(ModuleDescriptor config)
        {
            try
            {
                Log.Debug(() => $"Setup new GrpcChannel (config: {config.Dump()})...");
                // Only absolute URIs are accepted; anything else throws into the catch below, so
                // the current channel is kept.
                if (!Uri.TryCreate(config.Uri, UriKind.Absolute, out var uri))
                {
                    throw new ArgumentException($"Invalid uri: {config.Dump()}");
                }

                // Idle pooled connections are never closed, and the handler may open further
                // HTTP/2 connections once one reaches its concurrent-stream limit.
                var httpHandler = new SocketsHttpHandler
                {
                    PooledConnectionIdleTimeout = Timeout.InfiniteTimeSpan,
                    KeepAlivePingDelay = PingInterval * 2,
                    KeepAlivePingTimeout = PingInterval,
                    EnableMultipleHttp2Connections = true,
                    UseCookies = false,
                    KeepAlivePingPolicy = HttpKeepAlivePingPolicy.Always,
                    AllowAutoRedirect = true
                };
                var options = new GrpcChannelOptions
                {
                    HttpHandler = httpHandler,
                    LoggerFactory = loggerFactory,
                    ThrowOperationCanceledOnCancellation = true
                };
                
                // Runs for every call and reads the session token at that moment, so token changes
                // take effect without rebuilding the channel.
                var callCredentials = CallCredentials.FromInterceptor((context, metadata) =>
                {
                    var operationLog = Log.WithSuffix(context.MethodName);
                    operationLog.Debug(() => $"Request starting (sending request: {context.MethodName}, uri: {config.Uri})...");

                    var jwtSecurityToken = session.Token;
                    if (jwtSecurityToken != null)
                    {
                        var timeToLive = session.CalculateTokenTimeToLive(clock.UtcNow);
                        // An expired or zero-lifetime token is only logged; the call is still
                        // sent, just without an Authorization header.
                        if (timeToLive <= TimeSpan.Zero)
                        {
                            operationLog.Warn($"Generated token has {timeToLive} lifetime (valid from {jwtSecurityToken.ValidFrom} to {jwtSecurityToken.ValidTo})");
                        }
                        else
                        {
                            operationLog.Debug(() => $"Generated token is valid until {jwtSecurityToken.ValidTo}");
                            metadata.Add("Authorization", $"Bearer {jwtSecurityToken.RawData}");
                        }
                    }
                    else
                    {
                        operationLog.Debug(() => StringResources.GetString(36535));
                    }
                    
                    MetadataExtensions.AddVersion(metadata, MetadataKey.Version);
                    MetadataExtensions.AddLocale(metadata, Locale);
                    return Task.CompletedTask;
                });
                options.Credentials = ChannelCredentials.Create(new SslCredentials(), callCredentials);

                var channelUri = new UriBuilder
                {
                    Host = uri.Host,
                    Port = uri.Port,
                    Scheme = uri.Scheme
                }.Uri;
                Log.Debug(() => $"Creating GrpcChannel (uri: {channelUri})...");
                var channel = GrpcChannel.ForAddress(channelUri, options);
                Log.Debug(() => $"New GrpcChannel is ready (uri: {channelUri})");
                // This assignment triggers client creation, the State update and stream
                // resubscription.
                ActiveChannel = channel;
                // Set only after the channel exists, so Address changes only when creation
                // succeeded.
                Address = config.Uri;
                Log.Debug(() => $"Active GrpcChannel changed (address: {config.Uri})");
            }
            catch (Exception ex)
            {
                // Any failure keeps the previous channel and Address.
                Log.Warn("Error while creating GRPC channel", ex);
            }
        }

        private static LoaderGrpcContract.LoaderGrpcContractClient CreateClient(ChannelBase channel)
        {
            // The constructor's mapping filters out null first, so this check applies only to
            // other callers.
            if (channel == null)
            {
                throw new InvalidOperationException("Channel cannot be null");
            }

            return new LoaderGrpcContract.LoaderGrpcContractClient(channel);
        }

        private IObservable<StateEvent> CreateStateStream(LoaderGrpcContract.LoaderGrpcContractClient client)
        {
            if (client != null)
            {
                // ObserveStream reads ActiveClient itself when subscribed; the argument only
                // decides between this stream and the empty one.
                return ObserveStream<StateEvent>("Get license async stream", x => x.SubscribeToState(new Empty()));
            }

            return Observable.Empty<StateEvent>();
        }
}
