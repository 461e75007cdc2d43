/*
 * Keeps a gRPC connection to a remote loader server and exposes its license, settings and event
 * calls as tasks and observables. CreateChannel builds a TLS channel whose per-call credentials
 * interceptor adds a bearer token from the AuthSession, plus app and caller metadata. Unary calls
 * go through RpcWrapperStrict, which checks that a channel and client exist and logs and rethrows
 * failures. RpcWrapper adds one retry after an Unauthenticated status, first resetting the token
 * and waiting for a new one. Streaming calls are rebuilt through Switch whenever ActiveClient
 * changes, and for licenses also when the token changes.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Security.Authentication;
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
using Standard.Licensing;
using PropertyBinder;
using ReactiveUI;

namespace LorraLia.Loader.Services;

internal sealed partial class LicenseClientService : DisposableReactiveObject, ILicenseService, IApplicationState, ILoaderSession
{
    private static readonly Binder<LicenseClientService> Binder = new Binder<LicenseClientService>();
    private static readonly TimeSpan DefaultTimeout;
    /// <summary>
    /// Sets the HTTP/2 keep-alive ping timeout in CreateChannel, and the ping delay is twice this
    /// value.
    /// </summary>
    private static readonly TimeSpan BlockingTimeout;
    /// <summary>
    /// Limits how long RpcWrapper waits for a non-null token after resetting it; when this runs
    /// out, the wait yields null and the call fails with AuthenticationException.
    /// </summary>
    private static readonly TimeSpan TokenTimeout;
    private readonly IScheduler secondaryScheduler;
    private readonly IClock clock;
    private readonly AuthSession tokenProvider;
    private readonly RemoteBlobLoader remoteLoader;
    private readonly ObservableAsPropertyHelper<License> activeLicense;
    private readonly ILoggerFactory loggerFactory;
    private readonly IConfigProvider<PlusLoaderConfig> plusConfigProvider;
    private readonly ObservableAsPropertyHelper<ConnectionState> connectionState;

    /// <summary>
    /// GetConnectionState reads this field directly, while CreateChannel assigns it through
    /// ActiveChannel so that a change notification is raised.
    /// </summary>
    private GrpcChannel activeChannel;
    /// <summary>
    /// Backs ActiveClient, which both unary wrappers require to be non-null and whose changes
    /// restart the stream subscriptions.
    /// </summary>
    private LoaderGrpc.LoaderClient activeClient;
    private readonly IFluentLog Log;
    private string address;
    /// <summary>
    /// The credentials interceptor reads this on every call, so a change affects only calls made
    /// afterwards.
    /// </summary>
    private System.Globalization.CultureInfo locale;

    public License License => activeLicense.Value;

    public GrpcChannel ActiveChannel
    {
        get => activeChannel;
        private set => RaiseAndSetIfChanged(ref activeChannel, value);
    }

    public LoaderGrpc.LoaderClient ActiveClient => activeClient;

    public ConnectionState State => connectionState.Value;

    public string Address
    {
        get => address;
        private set => RaiseAndSetIfChanged(ref address, value);
    }

    public System.Globalization.CultureInfo Locale => locale;

    /// <summary>
    /// Builds a new channel from the site info and publishes it through ActiveChannel and Address.
    /// Failures are logged, not thrown, so the previous channel and address stay in place.
    /// </summary>
    private void CreateChannel(PrismSiteInfo plusUri)
    {
        try
        {
            Log.Debug(() => $"Creating new client for data source: {plusUri.Dump()}");

            // Only absolute URIs are accepted; a relative or malformed string ends in the catch
            // below.
            if (!Uri.TryCreate(plusUri.Uri, UriKind.Absolute, out var validatedUri))
            {
                throw new ArgumentException($"Could not create channel using config {plusUri.Dump()}");
            }

            // For example, if BlockingTimeout were 5 s, a ping would be sent every 10 s and the
            // connection dropped if no reply came within 5 s.
            var keepAliveTimeout = BlockingTimeout * 2;
            var httpHandler = new SocketsHttpHandler
            {
                PooledConnectionIdleTimeout = Timeout.InfiniteTimeSpan,
                KeepAlivePingDelay = keepAliveTimeout,
                KeepAlivePingTimeout = BlockingTimeout,
                EnableMultipleHttp2Connections = true,
                KeepAlivePingPolicy = HttpKeepAlivePingPolicy.Always,
                UseCookies = false,
                AllowAutoRedirect = true,
            };

            var uriBuilder = new UriBuilder
            {
                Scheme = validatedUri.Scheme,
                Port = validatedUri.Port,
                Host = validatedUri.Host,
            };
            var uri = uriBuilder.Uri;
            var options = new GrpcChannelOptions
            {
                HttpHandler = httpHandler,
                LoggerFactory = loggerFactory,
                ThrowOperationCanceledOnCancellation = true,
            };

            CallCredentials authInterceptor;
            // The interceptor runs for each call, so the token and locale are read at call time
            // rather than when the channel is built.
            options.Credentials = ChannelCredentials.Create(new SslCredentials(), authInterceptor =
                CallCredentials.FromInterceptor(
                    (context, metadata) =>
                    {
                        IFluentLog opLog = Log.WithSuffix(context.MethodName);
                        opLog.Debug(() => "Auth state before processing");

                        var token = tokenProvider.Token;
                        if (token != null)
                        {
                            var tokenTtl = tokenProvider.CalculateTokenTimeToLive(clock.UtcNow);
                            // An expired or not-yet-valid token is not sent; the call still goes
                            // out without an Authorization header and may come back
                            // Unauthenticated.
                            if (tokenTtl > TimeSpan.Zero)
                            {
                                opLog.Debug(() => "Adding token authorization headers ");
                                metadata.Add("Authorization", $"Bearer {token.RawData}");
                            }
                            else
                            {
                                opLog.Warn($"Token TTL is wrong: {tokenTtl}, token: {token.ValidFrom} - {token.ValidTo}");
                            }
                        }
                        else
                        {
                            opLog.Debug(() => "Auth token is not available");
                        }

                        // App and caller metadata are added whether or not a token was attached.
                        metadata.AddAppProperty(IApiClient.AppName);
                        metadata.AddCallerProperty(locale);

                        return Task.CompletedTask;
                    })
            );

            ActiveChannel = GrpcChannel.ForAddress(uri, options);

            // Stores the configured string, not the trimmed URI the channel actually uses.
            Address = plusUri.Uri;
        }
        catch (Exception e)
        {
            Log.Warn("Error during channel creation", e);
        }
    }

    /// <summary>
    /// Throws instead of returning null when no channel exists, so callers never build a client on
    /// a missing channel.
    /// </summary>
    private static LoaderGrpc.LoaderClient VerifyClient(ChannelBase channel)
    {
        if (channel is null)
        {
            throw new InvalidOperationException($"Grpc channel is not initialized yet for {nameof(LicenseClientService)}");
        }
            
        return new LoaderGrpc.LoaderClient(channel);
    }

    public IObservable<ClientSubscription> SubscribeToEvents()
    {
        // Switch disposes the stream for the previous client when ActiveClient changes, and a null
        // client gives an empty sequence until a new one appears.
        return this
            .WhenAnyValue(x => x.ActiveClient)
            .Select(x => x is null ? Observable.Empty<ClientSubscription>() : RpcWrapperStream(nameof(LicenseClientService.SubscribeToEvents), client => client.SubscribeToEvents(new Empty())))
            .Switch();
    }

    public Task<ShareResponse> ValidateLicenseAsync(ShareResponse request)
    {
        return RpcWrapperStrict<ShareResponse>(nameof(LicenseClientService.ValidateLicenseAsync), x => x.ValidateLicenseAsync(request));
    }

    public Task<DeactivateLicenseResponse> DeactivateLicenseAsync(DeactivateLicenseRequest request)
    {
        return RpcWrapperStrict<DeactivateLicenseResponse>(nameof(LicenseClientService.DeactivateLicenseAsync), x => x.DeactivateLicenseAsync(request));
    }

    public IObservable<Api.LicenseEntry> SubscribeToLicenses(Api.SubscribeToLicensesRequest request)
    {
        // The token is combined in so that a new token restarts the license stream, which then
        // runs with fresh credentials.
        return this.WhenAnyValue(x => x.ActiveClient)
            .CombineLatest(
                tokenProvider.WhenAnyValue(x => x.Token),
                (client, token) => new
                {
                    client,
                    token
                })
            .Select(x => x.client is null ? Observable.Empty<Api.LicenseEntry>() : RpcWrapperStream($"{nameof(LicenseClientService.SubscribeToLicenses)}.{request.ChannelId}", client => client.SubscribeToLicenses(request)))
            .Switch();
    }

    public Task<Api.LicenseEntry> UpdateLicenseAsync(UpdateLicenseRequest request)
    {
        return RpcWrapper<Api.LicenseEntry>(nameof(LicenseClientService.UpdateLicenseAsync), x => x.UpdateLicenseAsync(request));
    }

    public Task<LoaderResponse> UpdateSettings(LoaderRequest request)
    {
        return RpcWrapper<LoaderResponse>(nameof(LicenseClientService.UpdateSettings), x => x.UpdateSettingsAsync(request));
    }

    /// <summary>
    /// Initialization consists only of connecting.
    /// </summary>
    public Task InitializeAsync()
    {
        return ConnectAsync();
    }

    /// <summary>
    /// Returns Authorized when the channel is Ready and the token needs no refresh, or after a
    /// token fetch succeeds; otherwise it returns Disconnected. Exceptions are also mapped to
    /// Disconnected.
    /// </summary>
    private async Task<ConnectionState> GetConnectionState(string reason)
    {
        try
        {
            Log.Debug(() => $"Determining connection state using reason '{reason}'");
            var channel = this.activeChannel;
            // A channel that is not Ready, or a Ready channel with a stale token, falls through to
            // the token fetch below.
            if (channel?.State == global::Grpc.Core.ConnectivityState.Ready)
            {
                if (!tokenProvider.NeedToRefreshToken(this.clock.UtcNow))
                {
                    return ConnectionState.Authorized;
                }
            }

            Log.Debug("Trying to get new token");
            if (await TryGetToken(nameof(GetConnectionState)))
            {
                Log.Debug("Token has been refreshed, new state - authorized");
                return ConnectionState.Authorized;
            }

            Log.Debug("Unable to refresh token");
            return ConnectionState.Disconnected;
        }
        catch (Exception e)
        {
            Log.Warn("Error during determining connection state", e);
            return ConnectionState.Disconnected;
        }
    }

    /// <summary>
    /// Reads the license from the token provider after authentication, so it reflects whatever
    /// AuthenticateAsync stored there.
    /// </summary>
    private async Task<License> GetLicense(UserCredentials request)
    {
        await AuthenticateAsync(request);
        return tokenProvider.License;
    }

    /// <summary>
    /// Like RpcWrapperStrict, but retries once when the server reports Unauthenticated.
    /// ValidateLicenseAsync and DeactivateLicenseAsync skip this and fail on the first error.
    /// </summary>
    private async Task<T> RpcWrapper<T>(string operationName, Func<LoaderGrpc.LoaderClient, AsyncUnaryCall<T>> func)
    {
        if (ActiveChannel is null)
        {
            throw new InvalidOperationException($"Grpc channel is not initialized yet for {nameof(LicenseClientService)}");
        }
        if (ActiveClient is null)
        {
            throw new InvalidOperationException($"Rpc channel is not initialized yet for {nameof(LicenseClientService)}");
        }

        try
        {
            return await RpcWrapperStrict(operationName, func);
        }
        catch (Exception e)
        {
            // Any other exception, including other RPC status codes, is rethrown unchanged.
            if (e is not RpcException rpcException || rpcException.StatusCode != StatusCode.Unauthenticated)
            {
                Log.WithSuffix(operationName).Warn("Failed to send, request will be skipped", e);
                throw;
            }

            Log.WithSuffix(operationName).Warn("Failed to authorize, requesting new token and retrying one more time");
            // After the reset, the wait below completes only when some other component sets a
            // non-null token again.
            tokenProvider.ResetToken();
            var newToken = await tokenProvider.WhenAnyValue(x => x.Token)
                .Where(x => x != null)
                .Take(1)
                .Timeout(TokenTimeout)
                .Catch(Observable.Return<JwtSecurityToken>(null!))
                .ToTask();

            if (newToken is null)
            {
                throw new AuthenticationException($"Failed to get access token, RPC request will be skipped", rpcException);
            }
            Log.WithSuffix(operationName).Debug(() => $"Token has been refreshed");
            // The second attempt goes straight to RpcWrapperStrict, so a repeated Unauthenticated
            // error propagates without another retry.
            return await RpcWrapperStrict(operationName, func);
        }
    }

    /// <summary>
    /// Calls the given RPC on the current ActiveClient and awaits its response. Every failure is
    /// logged at error level and rethrown to the caller.
    /// </summary>
    private async Task<TResult> RpcWrapperStrict<TResult>(string operationName, Func<LoaderGrpc.LoaderClient, AsyncUnaryCall<TResult>> func)
    {
        if (ActiveChannel is null)
        {
            throw new InvalidOperationException($"Grpc channel is not initialized yet for {nameof(LicenseClientService)}");
        }
        if (ActiveClient is null)
        {
            throw new InvalidOperationException($"Rpc channel is not initialized yet for {nameof(LicenseClientService)}");
        }

        try
        {
            Log.WithSuffix(operationName).Debug(() => "Invoking request");
            // ActiveClient is read again here, so a client replaced between the null check and
            // this line is the one used.
            var call = func.Invoke(this.ActiveClient);
            Log.WithSuffix(operationName).Debug(() => "waiting for response");
            var result = await call.ResponseAsync;
            Log.WithSuffix(operationName).Debug(() => "got response");
            return result;
        }
        catch (Exception e)
        {
            Log.WithSuffix(operationName).Error($"Error invoking remote procedure {nameof(TResult)}", e);
            throw;
        }
    }
}
