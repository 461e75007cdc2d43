/*
 * Keeps a gRPC channel and client to a loader server and exposes license, profile, session and key
 * requests plus event streams over them. Unary requests go through ExecuteUnary, which requires a
 * channel and a client, awaits the response, and logs and rethrows failures. ExecuteWithTokenRetry
 * wraps it: on an Unauthenticated status it resets the token, waits for the token manager to
 * publish a new one and retries once. ConfigureChannel builds the channel with keep-alive HTTP/2
 * settings and a per-call interceptor that attaches the current token, time zone and locale.
 * Streams are rebuilt through Switch whenever the observed client changes.
 */
using System;
using System.ComponentModel;
using System.Globalization;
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
using PropertyBinder;
using ReactiveUI;
using Standard.Licensing;

namespace LorraLia.Loader.Services;

internal sealed partial class LoaderConnectionService : DisposableReactiveObject, ILicenseService, ILicenseProvider, IConnectionInfoProvider, INotifyPropertyChanged
{
    private static readonly Binder<LoaderConnectionService> Binder;
    private static readonly TimeSpan ConnectionTimeout;
    /// <summary>
    /// Used directly as the keep-alive ping timeout; the ping delay is twice this value.
    /// </summary>
    private static readonly TimeSpan ConnectionKeepAlive;
    /// <summary>
    /// How long ExecuteWithTokenRetry waits for a replacement token after resetting the old one
    /// before it throws an AuthenticationException.
    /// </summary>
    private static readonly TimeSpan TokenRefreshTimeout;

    private readonly IScheduler scheduler;
    private readonly IClock clock;
    private readonly AuthTokenManager tokenManager;
    private readonly RemoteScriptLoader remoteScriptLoader;
    private readonly ObservableAsPropertyHelper<License> license;
    private readonly ILoggerFactory loggerFactory;
    private readonly IConfigProvider<PlusLoaderConfig> configProvider;
    private readonly ObservableAsPropertyHelper<ConnectionState> state;
    /// <summary>
    /// Replaced through the ActiveChannel setter so change notifications fire; CheckConnectionAlive
    /// and the unary helpers read the field directly.
    /// </summary>
    private GrpcChannel activeChannel;
    /// <summary>
    /// Unary helpers throw when this is null, while the streaming methods treat null as "no events
    /// yet".
    /// </summary>
    private LoaderApi.LoaderClient activeClient;
    private readonly IFluentLog log;
    private string address;
    /// <summary>
    /// Sent as call metadata by the channel's credentials interceptor on every call.
    /// </summary>
    private CultureInfo locale;

    private IFluentLog Log => log;

    public License License => license.Value;

    public GrpcChannel ActiveChannel
    {
        get => activeChannel;
        private set => RaiseAndSetIfChanged(ref activeChannel, value);
    }

    public LoaderApi.LoaderClient ActiveClient => activeClient;

    public ConnectionState State => state.Value;

    public string Address
    {
        get => address;
        private set => RaiseAndSetIfChanged(ref address, value);
    }

    public CultureInfo Locale => locale;

    /// <summary>
    /// Switch disposes the previous client's stream when a new client appears, so only the current
    /// client's events flow; a null client contributes an empty sequence.
    /// </summary>
    public IObservable<SubscriptionEvent> ObserveSubscriptions()
    {
        return this.WhenAnyValue(x => x.ActiveClient)
            .Select(SubscribeToEvents)
            .Switch();
    }

    public Task<LicenseResponse> ActivateLicense(LicenseResponse request)
    {
        return ExecuteUnary(ResourceStrings.GetString(26712), client => client.ActivateLicenseAsync(request));
    }

    public Task<ProfileResponse> GetProfile(ProfileRequest request)
    {
        return ExecuteUnary(ResourceStrings.GetString(26708), client => client.GetProfileAsync(request));
    }

    /// <summary>
    /// Combining with the token restarts the subscription on every token change as well as every
    /// client change, so the stream is reopened with fresh credentials; Switch disposes the old
    /// stream each time.
    /// </summary>
    public IObservable<ChannelEvent> ObserveChannel(ChannelRequest request)
    {
        return this.WhenAnyValue(x => x.ActiveClient)
            .CombineLatest(
                tokenManager.WhenAnyValue(x => x.Token),
                (client, token) => new ClientTokenPair<LoaderApi.LoaderClient, JwtSecurityToken>(client, token))
            .Select(pair =>
            {
                if (pair.client == null)
                {
                    return Observable.Empty<ChannelEvent>();
                }

                // The channel id is appended to the operation name so log lines for different
                // channels can be told apart.
                return ObserveStream(ResourceStrings.GetString(25680) + request.ChannelId, client => client.SubscribeChannel(request));
            })
            .Switch();
    }

    /// <summary>
    /// Unlike GetProfile and ActivateLicense, this goes through the token-retry path, so one
    /// Unauthenticated failure triggers a token reset and a second attempt.
    /// </summary>
    public Task<ChannelEvent> GetSession(SessionRequest request)
    {
        return ExecuteWithTokenRetry(ResourceStrings.GetString(26692), client => client.GetSessionAsync(request));
    }

    public Task<AssemblyKeysResponse> RefreshToken(AssemblyKeysRequest request)
    {
        return ExecuteWithTokenRetry(ResourceStrings.GetString(26729), client => client.GetAssemblyKeysAsync(request));
    }

    public Task ReconnectAsync()
    {
        return ReconnectInternal();
    }

    /// <summary>
    /// The license is read from the token manager only after Authenticate completes, so it reflects
    /// the state left by that call.
    /// </summary>
    public async Task<License> GetLicense(LicenseCredentials request)
    {
        await Authenticate(request);
        return tokenManager.License;
    }

    private async Task<ConnectionState> CheckConnectionAlive(string reason)
    {
        try
        {
            Log.Debug(() => ResourceStrings.GetString(25668) + reason);
            var channel = activeChannel;
            // Fast path: a Ready channel whose token doesn't need refreshing yet counts as
            // connected without contacting the server.
            if (channel != null && channel.State == ConnectivityState.Ready)
            {
                if (!tokenManager.NeedToRefreshToken(clock.UtcNow))
                {
                    return ConnectionState.Connected;
                }
            }

            // Otherwise, such as a missing channel, a non-Ready state or a token due for refresh,
            // the result depends on the server check.
            Log.Debug(() => ResourceStrings.GetString(27421));
            if (await CheckServerAlive(ResourceStrings.GetString(24589)))
            {
                Log.Debug(ResourceStrings.GetString(24628));
                return ConnectionState.Connected;
            }

            Log.Debug(ResourceStrings.GetString(24611));
            return ConnectionState.Disconnected;
        }
        catch (Exception e)
        {
            Log.Warn(ResourceStrings.GetString(24779), e);
            return ConnectionState.Disconnected;
        }
    }

    private async Task<TResult> ExecuteUnary<TResult>(string operationName, Func<LoaderApi.LoaderClient, AsyncUnaryCall<TResult>> func)
    {
        if (activeChannel == null)
        {
            throw new InvalidOperationException(ResourceStrings.GetString(24996));
        }

        if (activeClient == null)
        {
            throw new InvalidOperationException(ResourceStrings.GetString(24643));
        }

        try
        {
            Log.WithSuffix(operationName).Debug(() => ResourceStrings.GetString(27166));
            // func only starts the call; the response is awaited separately, so the two debug
            // lines bracket call creation alone.
            var call = func(activeClient);
            Log.WithSuffix(operationName).Debug(() => ResourceStrings.GetString(27149));
            var result = await call.ResponseAsync;
            return result;
        }
        catch (Exception e)
        {
            // The exception is rethrown unchanged, which lets ExecuteWithTokenRetry filter
            // RpcException by status code.
            Log.WithSuffix(operationName).Error(ResourceStrings.GetString(24673), e);
            throw;
        }
    }

    private async Task<TResult> ExecuteWithTokenRetry<TResult>(string operationName, Func<LoaderApi.LoaderClient, AsyncUnaryCall<TResult>> func)
    {
        if (activeChannel == null)
        {
            throw new InvalidOperationException(ResourceStrings.GetString(26316));
        }

        if (activeClient == null)
        {
            throw new InvalidOperationException(ResourceStrings.GetString(26347));
        }

        try
        {
            return await ExecuteUnary(operationName, func);
        }
        catch (RpcException e) when (e.StatusCode == StatusCode.Unauthenticated)
        {
            Log.WithSuffix(operationName).Warn(ResourceStrings.GetString(26249));
            // The token is reset first so the wait below only completes on a non-null token
            // published afterwards.
            tokenManager.ResetToken();
            // Take(1) finishes on the first non-null token; Timeout turns a longer wait into an
            // error, and Catch maps that error to null so it reaches the AuthenticationException
            // below.
            var token = await tokenManager.WhenAnyValue(x => x.Token)
                .Where(x => x != null)
                .Take(1)
                .Timeout(TokenRefreshTimeout)
                .Catch(Observable.Return<JwtSecurityToken>(null))
                .ToTask();
            if (token == null)
            {
                throw new AuthenticationException(ResourceStrings.GetString(24924), e);
            }

            Log.WithSuffix(operationName).Debug(() => ResourceStrings.GetString(27186));
            // Only one retry is made; exceptions from this second attempt, and the
            // AuthenticationException above, leave the method directly because the sibling catch
            // below doesn't handle exceptions thrown inside this catch.
            return await ExecuteUnary(operationName, func);
        }
        catch (Exception e)
        {
            // Reached for first-attempt failures other than Unauthenticated, including the
            // InvalidOperationExceptions ExecuteUnary throws.
            Log.WithSuffix(operationName).Warn(ResourceStrings.GetString(24910), e);
            throw;
        }
    }

    private void ConfigureChannel(PrismRegistrationInfo dataSource)
    {
        try
        {
            // Failures here are logged and swallowed below, so a bad data source leaves the
            // previous ActiveChannel in place.
            Log.Debug(() => ResourceStrings.GetString(26446) + dataSource.Dump());
            if (!Uri.TryCreate(dataSource.Uri, UriKind.Absolute, out var baseUri))
            {
                throw new ArgumentException(ResourceStrings.GetString(26681) + dataSource.Dump());
            }

            // Idle connections are never dropped, and pings are sent even with no active calls, so
            // the HTTP/2 connection is kept warm between requests.
            var httpHandler = new SocketsHttpHandler
            {
                PooledConnectionIdleTimeout = Timeout.InfiniteTimeSpan,
                KeepAlivePingDelay = ConnectionKeepAlive * 2,
                KeepAlivePingTimeout = ConnectionKeepAlive,
                EnableMultipleHttp2Connections = true,
                UseCookies = false,
                KeepAlivePingPolicy = HttpKeepAlivePingPolicy.Always,
                AllowAutoRedirect = true,
            };

            // Address is set before the channel is built, so it is updated even if a later step
            // throws.
            Address = dataSource.Uri;
            var uriBuilder = new UriBuilder
            {
                Host = baseUri.Host,
                Port = baseUri.Port,
                Scheme = baseUri.Scheme
            };
            var channelUri = uriBuilder.Uri;

            var options = new GrpcChannelOptions {
                HttpHandler = httpHandler,
                LoggerFactory = loggerFactory,
                ThrowOperationCanceledOnCancellation = true
            };

            // Runs before every call on the channel and builds that call's metadata from the token
            // manager's state at that moment.
            var credentials = CallCredentials.FromInterceptor((context, metadata) =>
            {
                var operationLog = Log.WithSuffix(context.MethodName);
                operationLog.Debug(() => ResourceStrings.GetString(27571));
                var token = tokenManager.Token;
                if (token != null)
                {
                    var timeToLive = tokenManager.CalculateTokenTimeToLive(clock.UtcNow);
                    // An expired token is logged and left out, and the call still proceeds without
                    // it.
                    if (timeToLive <= TimeSpan.Zero)
                    {
                        operationLog.Warn($"{ResourceStrings.GetString(26465)}{timeToLive}{ResourceStrings.GetString(26388)}{token.ValidFrom}{ResourceStrings.GetString(26375)}{token.ValidTo}{ResourceStrings.GetString(26420)}");
                    }
                    else
                    {
                        operationLog.Debug(() => $"Using cached JWT, TTL: {timeToLive}, Issued: {token.ValidFrom}/{token.ValidTo}");
                        // The header value is a fixed prefix followed by the token's raw encoded
                        // data.
                        metadata.Add(ResourceStrings.GetString(26422), ResourceStrings.GetString(26404) + token.RawData);
                    }
                }
                else
                {
                    operationLog.Debug(() => ResourceStrings.GetString(27221));
                }

                // Time zone and locale are added on every call, whether or not a token was
                // attached.
                MetadataHelper.SetTimeZone(metadata, ApiSettings.TimeZone);
                MetadataHelper.SetLocale(metadata, Locale);
                return Task.CompletedTask;
            });
            // The call credentials are paired with SSL channel credentials, so the interceptor's
            // metadata rides on a TLS connection.
            options.Credentials = ChannelCredentials.Create(new SslCredentials(), credentials);

            var channel = GrpcChannel.ForAddress(channelUri, options);
            ActiveChannel = channel;
        }
        catch (Exception e)
        {
            Log.Warn(ResourceStrings.GetString(26836), e);
        }
    }

    /// <summary>
    /// Throws on a null channel rather than building a client that has nothing to call through.
    /// </summary>
    private static LoaderApi.LoaderClient CreateClient(ChannelBase channel)
    {
        if (channel == null)
        {
            throw new InvalidOperationException(ResourceStrings.GetString(26778));
        }
        return new LoaderApi.LoaderClient(channel);
    }

    /// <summary>
    /// Returning an empty sequence for a null client lets the Switch in ObserveSubscriptions drop
    /// the old stream and stay quiet until a client is available.
    /// </summary>
    private IObservable<SubscriptionEvent> SubscribeToEvents(LoaderApi.LoaderClient client)
    {
        if (client == null)
        {
            return Observable.Empty<SubscriptionEvent>();
        }

        return ObserveStream(ResourceStrings.GetString(26809), x => x.Subscribe(new Empty()));
    }
}
