/*
 * Wraps a gRPC API client in reactive properties so that callers can follow which client and
 * channel are active and open API calls and streams through whichever client is current. The
 * status stream and the token stream both re-subscribe through Switch whenever the active client
 * changes, and the token stream also re-subscribes when the session token changes. An interceptor
 * hook adds a Bearer header to outgoing calls under the session's read lock. The nested session
 * holds the credentials, JWT, license and last auto-refresh time, and it decides when the token
 * needs renewing.
 */
using System;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using LorraLia.Loader.Security;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Services;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using ReactiveUI;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;
using LorraLia.Loader.Api;
using static LorraLia.Loader.Api.LoaderApi;

namespace LorraLia.Loader.Services;

internal sealed partial class LicenseConnection : DisposableReactiveObject, ILicenseConnection, mincamhlya, mincamhlyb
{
    private static readonly IFluentLog Log = typeof(LicenseConnection).PrepareLogger();

    private readonly IClock clock;
    private readonly ILoggerFactory loggerFactory;
    private readonly IScheduler scheduler;

    /// <summary>
    /// This interval and the next threshold are used only by ShouldRefresh: no auto-refresh within
    /// 2 minutes of the last one, and only once fewer than 30 minutes of validity remain.
    /// </summary>
    private static readonly TimeSpan AutoRefreshMinInterval = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan TokenRenewalThreshold = TimeSpan.FromMinutes(30);

    /// <summary>
    /// These helpers expose State and License as read-only values driven by observables, so reading
    /// them never blocks or recomputes.
    /// </summary>
    private readonly ObservableAsPropertyHelper<ConnectionState> state;
    private readonly ObservableAsPropertyHelper<License> license;
    private readonly TokenSession session;

    private ChannelBase activeChannel;
    private ApiClient activeClient;

    public License License => license.Value;
    
    public ChannelBase ActiveChannel
    {
        get => activeChannel;
        private set => RaiseAndSet(ref activeChannel, value);
    }

    public ApiClient ActiveClient
    {
        get => activeClient;
        private set => RaiseAndSet(ref activeClient, value);
    }

    public ConnectionState State => state.Value;

    public IObservable<StatusMessage> ObserveStatus()
    {
        // Switch disposes the status stream of the previous client when ActiveClient changes. A
        // null client maps to an empty stream, so nothing is observed until a client is set.
        return this.WhenAnyValue(x => x.ActiveClient)
            .Select(StatusForClient)
            .Switch();
    }

    public IObservable<StreamMessage> ObserveStreamWithToken(StreamRequest request)
    {
        var clients = this.WhenAnyValue(x => x.ActiveClient);
        var tokens = session.WhenAnyValue(x => x.Token);

        // CombineLatest emits only after both the client and the token have a value. After that,
        // each change to either one opens a new stream, and Switch drops the previous one.
        return Observable.CombineLatest(clients, tokens, (client, token) => new { client, token })
            .Select(pair =>
            {
                // With no active client the stream is empty rather than failing, and a later
                // client or token change brings it back.
                if (pair.client == null)
                {
                    return Observable.Empty<StreamMessage>();
                }

                return ObserveStream<StreamMessage>($"[{nameof(ObserveStreamWithToken)}] " + request.ChannelId, client => client.chuitcvxnf(request, null, null, CancellationToken.None));
            })
            .Switch();
    }

    public mincamhlxs RequestLicense(AuthRequest request)
    {
        return CallApi(nameof(RequestLicense), client => client.chuitcvxnt(request, null, null, CancellationToken.None));
    }

    public void Refresh()
    {
        RefreshCore();
    }

    public License ParseLicense(LicenseCredentials credentials)
    {
        return ParseLicenseCore(credentials);
    }

    public StreamMessage SendRequest(SubscribeRequest request)
    {
        return CallApi(nameof(SendRequest), client => client.chuitcvxnh(request, null, null, CancellationToken.None));
    }

    private T CallApi<T>(string name, Func<ApiClient, T> getResponse)
    {
        return CallApiCore(name, getResponse);
    }

    /// <summary>
    /// A null channel is rejected up front so that the failure appears here rather than inside the
    /// generated client.
    /// </summary>
    private static ApiClient CreateClient(ChannelBase channel)
    {
        if (channel == null)
        {
            throw new InvalidOperationException("Channel must not be null");
        }

        Log.Debug($"Building client of type {typeof(ApiClient)} for the given channel {channel}");
        return new ApiClient(channel);
    }

    /// <summary>
    /// The Unit argument is ignored, which lets this serve as a selector over any change signal.
    /// The state is recomputed from scratch on every call.
    /// </summary>
    private ConnectionState GetState(Unit unit)
    {
        return CalculateState();
    }

    private void SetClient(ApiClient client)
    {
        Log.Debug($"Set new client {activeChannel} (target: {activeChannel.Target})");
        ActiveClient = client;
    }

    /// <summary>
    /// The channel is read with ?. so that logging still works before any channel has been
    /// assigned.
    /// </summary>
    private void LogStateChange((ConnectionState Previous, ConnectionState Current) change)
    {
        Log.Debug($"ConnectionState changed for {activeChannel?.Target}: {change.Previous} -> {change.Current}");
    }

    private IObservable<StatusMessage> StatusForClient(ApiClient apiClient)
    {
        if (apiClient != null)
        {
            return ObserveStream<StatusMessage>(nameof(ApiClient.chuitcvxnd), client => client.chuitcvxnd(new Empty(), null, null, CancellationToken.None));
        }

        return Observable.Empty<StatusMessage>();
    }

    private Task AttachToken(AuthInterceptorContext context, Metadata metadata)
    {
        Log.Debug($"[{context.MethodName}] Acquiring JwtToken lock...");
        // A read lock lets several calls attach the token at the same time, while a holder of the
        // write lock that swaps the token blocks them until it is done.
        using var tokenLock = session.AcquireReadLock();

        var token = session.Token;
        if (token == null)
        {
            Log.Debug($"[{context.MethodName}] Request token not found, request was not signed");
            return Task.CompletedTask;
        }

        var timeLeft = token.ValidTo - clock.UtcNow;
        // A token at or past expiry is not sent, and the call goes out unsigned. For example, with
        // ValidTo 10:00 and now 10:01, timeLeft is −1 minute and the call is skipped.
        if (timeLeft <= TimeSpan.Zero)
        {
            Log.Warn($"[{context.MethodName}] JwtToken expired {timeLeft} ago ({token.ValidFrom} - {token.ValidTo}), will not attach it to the request");
            return Task.CompletedTask;
        }

        Log.Debug($"[{context.ServiceUrl}] Attaching token to request, expires in {timeLeft} ({token.ValidFrom} - {token.ValidTo}");
        // The raw compact JWT is sent unchanged in the standard Authorization Bearer form.
        metadata.Add("Authorization", $"Bearer {token.RawData}");
        
        return Task.CompletedTask;
    }

    private sealed class TokenSession : DisposableReactiveObject
    {
        // A poor man global lock for thread-unsafe JWT token manipulations
        private readonly ReaderWriterLockSlim tokenLock = new(LockRecursionPolicy.SupportsRecursion);
        
        private LicenseCredentials credentials;
        private DateTime lastAutoRefreshTimestamp;
        private JwtSecurityToken token;
        private License license;

        /// <summary>
        /// Returns true only when a token exists, at least AutoRefreshMinInterval has passed since
        /// the last auto-refresh, and fewer than TokenRenewalThreshold remain. For example, with
        /// now 10:00, last refresh 9:55 and ValidTo 10:20, 5 minutes ≥ 2 and 20 minutes &lt; 30
        /// give true. With a last refresh at 9:59, the result is false.
        /// </summary>
        public bool ShouldRefresh(DateTime now)
        {
            if (token == null)
            {
                Log.Debug($"No token to renew");
                return false;
            }
            
            var sinceLastAutoRefresh = now - LastAutoRefreshTimestamp;
            if (sinceLastAutoRefresh < AutoRefreshMinInterval)
            {
                Log.Debug($"Too soon to renew: {sinceLastAutoRefresh}, min interval: {AutoRefreshMinInterval}");
                return false;
            }

            if (token.ValidTo - now >= TokenRenewalThreshold)
            {
                Log.Debug($"Token is still valid until {token.ValidTo} ({now}), renewal threshold is: {TokenRenewalThreshold}");
                return false;
            }

            return true;
        }
        
        public LicenseCredentials Credentials
        {
            get => credentials;
            set => RaiseAndSetIfChanged(ref credentials, value);
        }

        public JwtSecurityToken Token
        {
            get => token;
            set => RaiseAndSetIfChanged(ref token, value);
        }

        public License License
        {
            get => license;
            set => RaiseAndSetIfChanged(ref license, value);
        }

        public DateTime LastAutoRefreshTimestamp
        {
            get => lastAutoRefreshTimestamp;
            set => RaiseAndSetIfChanged(ref lastAutoRefreshTimestamp, value);
        }

        /// <summary>
        /// The returned disposable releases the lock. ReaderWriterLockSlim requires the release to
        /// happen on the thread that acquired it, so it should be disposed on that same thread.
        /// </summary>
        public IDisposable AcquireWriteLock()
        {
            tokenLock.EnterWriteLock();
            return Disposable.Create(ReleaseWriteLock);
        }

        public IDisposable AcquireReadLock()
        {
            tokenLock.EnterReadLock();
            return Disposable.Create(ReleaseReadLock);
        }

        private void ReleaseWriteLock()
        {
            tokenLock.ExitWriteLock();
        }

        private void ReleaseReadLock()
        {
            tokenLock.ExitReadLock();
        }

        /// <summary>
        /// Null or empty input gives null instead of an exception. ReadJwtToken only parses the
        /// token, so no signature or lifetime check happens here.
        /// </summary>
        public static JwtSecurityToken ReadToken(string rawToken)
        {
            if (string.IsNullOrEmpty(rawToken))
            {
                return null;
            }

            return new JwtSecurityTokenHandler().ReadJwtToken(rawToken);
        }

        /// <summary>
        /// Null or empty input gives null. Any other text is passed as is to License.pojpaecbjb.
        /// </summary>
        public static License ReadLicense(string rawLicense)
        {
            if (string.IsNullOrEmpty(rawLicense))
            {
                return null;
            }
            
            return License.pojpaecbjb(rawLicense);
        }
    }
}
