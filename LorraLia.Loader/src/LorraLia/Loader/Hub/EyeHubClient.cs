/*
 * Holds the current gRPC channel to the hub and exposes its state, a service client and message
 * streams built on it. HandleConfig checks the HubConnection setting and sets ActiveChannel. Each
 * ActiveChannel change creates ActiveClient and restarts a watch on that channel's state. Every
 * state value triggers a version check, which goes ahead only on a Ready channel. Stream
 * subscriptions follow ActiveClient, opening a fresh call for each new client and retrying through
 * RetryWithDelay. The same instance serves ILoaderClient by mapping state to connected or
 * disconnected and messages to RoomUpdate objects.
 */
using System;
using System.Linq;
using System.Reactive.Concurrency;
using LorraLia.Loader.Api;
using LorraLia.Loader.Prism;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Scaffolding;
using LorraLia.Loader.Shared.Services;
using Grpc.Core;
using log4net;
using PoeShared.Scaffolding;
using Google.Protobuf.WellKnownTypes;
using PoeShared;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using PoeShared.Modularity;
using System.Reactive.Threading.Tasks;
using Unity;

namespace LorraLia.Loader.Hub;

internal sealed class EyeHubClient : DisposableReactiveObject, IEyeHubClient, ILoaderClient
{
    /// <summary>
    /// Read from the assembly of IEyeServerApi and sent in every version request; an assembly
    /// without a version gives "Unknown".
    /// </summary>
    static readonly string ClientVersion = typeof(IEyeServerApi).Assembly.GetName().Version?.ToString() ?? "Unknown";
    private static readonly ILog Log = LogManager.GetLogger(typeof(EyeHubClient));
    /// <summary>
    /// Passed to RetryWithDelay for every server stream built in SubscribeToStream.
    /// </summary>
    private static readonly TimeSpan RetryTimeout = TimeSpan.FromSeconds(60);
        
    /// <summary>
    /// Backing field of ActiveChannel, read directly by CheckVersion, SendMessageToChannel and the
    /// shutdown disposable.
    /// </summary>
    private Channel activeChannel;
    private LorraLiaService.LorraLiaServiceClient activeClient;
    private ChannelState state;
    private readonly IScheduler uiScheduler;

    public EyeHubClient(IConfigProvider<PlusLoaderConfig> configProvider, [Dependency("UiScheduler")] IScheduler uiScheduler)
    {
        this.uiScheduler = uiScheduler;
        // Each HubConnection value is handed to HandleConfig, including later config changes, so a
        // new setting can replace ActiveChannel at runtime.
        configProvider.ListenTo(x => x.HubConnection)
            .Subscribe(HandleConfig)
            .AddTo(Anchors);

        // A null channel gives a null client, and stream subscriptions then wait on empty
        // sequences until a channel exists.
        this.WhenAnyValue(x => x.ActiveChannel)
            .Select(x => x == null ? null : CreateClient(x))
            .Subscribe(x => ActiveClient = x)
            .AddTo(Anchors);

        // The state follows the active channel; each time it turns Ready the versions are checked.
        this.WhenAnyValue(x => x.ActiveChannel)
            .Select(x => x == null ? Observable.Return(ChannelState.Shutdown) : ObserveState(x))
            .Switch()
            .Subscribe(x =>
            {
                // Because of Switch, a replaced channel's watch is dropped and only the current
                // channel's states reach State.
                State = x;
                // Runs for every state value, not only Ready; CheckVersion returns early unless
                // the channel reports Ready when it is called.
                CheckVersion();
            })
            .AddTo(Anchors);

        // On disposal the current channel is shut down and the disposing thread blocks until the
        // shutdown finishes.
        Disposable.Create(() => activeChannel?.ShutdownAsync().Wait()).AddTo(Anchors);
    }

    /// <summary>
    /// Emits the channel's state on subscription, then the state read after each change, and stops
    /// after emitting Shutdown or when the subscription is cancelled.
    /// </summary>
    private static IObservable<ChannelState> ObserveState(Channel channel)
    {
        return Observable.Create<ChannelState>(async (observer, token) =>
        {
            var channelState = channel.State;
            observer.OnNext(channelState);
            while (channelState != ChannelState.Shutdown && !token.IsCancellationRequested)
            {
                // Waits with no deadline for the state to leave channelState; the state is then
                // re-read from the channel, so intermediate states can be skipped.
                await channel.TryWaitForStateChangedAsync(channelState);
                channelState = channel.State;
                observer.OnNext(channelState);
            }
        });
    }

    /// <summary>
    /// Sends one blocking unary version request and only logs the response; any failure, including
    /// an RPC error, becomes a warning and is never rethrown into the state subscription.
    /// </summary>
    private void CheckVersion()
    {
        try
        {
            // Copied once so the null checks work on a single snapshot of the fields.
            var client = activeClient;
            var channel = activeChannel;
            if (client == null || channel == null)
            {
                Log.Debug("Skipping version check, client/channel are not ready yet");
                return;
            }
            
            // Re-read here rather than taken from the subscription value, so a channel that has
            // already left Ready is skipped.
            var channelState = channel.State;
            if (channelState != ChannelState.Ready)
            {
                Log.Debug($"Skipping version check, client/channel is not connected yet, state: {channelState}, target: {channel.Target}");
                return;
            }
            
            var request = new VersionRequest
            {
                EnvironmentInfo = new UserEnvironmentInfo()
                {
                    ClientVersion = ClientVersion,
                    FrameworkVersion = Environment.Version.ToString()
                },
            };
            Log.Debug($"Verifying client & server version compatibility, target: {channel.Target}, request: {request}");
            var result = activeClient.CheckVersion(request);
            Log.Debug($"Version check result received, request: {request}, response: {result}");
        }
        catch (Exception e)
        {
            Log.Warn($"Failed to verify client & server version compatibility", e);
        }
    }

    /// <summary>
    /// Set only by HandleConfig; its change notification drives the client and state pipelines in
    /// the constructor.
    /// </summary>
    public Channel ActiveChannel
    {
        get => activeChannel;
        private set => RaiseAndSet(ref activeChannel, value);
    }

    public LorraLiaService.LorraLiaServiceClient ActiveClient
    {
        get => activeClient;
        private set => RaiseAndSet(ref activeClient, value);
    }

    /// <summary>
    /// RaiseAndSetIfChanged raises nothing for a repeated equal state, but CheckVersion still runs
    /// for each value.
    /// </summary>
    public ChannelState State
    {
        get => state;
        private set => RaiseAndSetIfChanged(ref state, value);
    }

    /// <summary>
    /// A null channel throws InvalidOperationException instead of producing a client.
    /// </summary>
    public static LorraLiaService.LorraLiaServiceClient CreateClient(Channel channel)
    {
        if (channel == null)
        {
            throw new InvalidOperationException("Channel is not initialized yet");
        }
        Log.Debug($"Creating new client of type {typeof(LorraLiaService.LorraLiaServiceClient)} on channel {channel}");
        return new LorraLiaService.LorraLiaServiceClient(channel);
    }
        
    /// <summary>
    /// Each new ActiveClient opens a fresh GetMessages call and Switch drops the previous one; with
    /// no client the sequence stays silent rather than completing, because the outer sequence keeps
    /// waiting for the next client.
    /// </summary>
    public IObservable<MessagesUpdate> SubscribeToDiscordMessages()
    {
        return this.WhenAnyValue(x => x.ActiveClient)
            .Select(
                x => x == null 
                    ? Observable.Empty<MessagesUpdate>()
                    : SubscribeToStream("GetMessages", x, y => y.GetMessages(new Empty())))
            .Switch();
    }

    // The social feed (ILoaderClient) reads the Discord posts as RoomUpdates, on the UI scheduler
    // where its list binds.
    ConnectionState ILoaderClient.State => State == ChannelState.Ready ? ConnectionState.Connected : ConnectionState.Disconnected;

    /// <summary>
    /// Each update becomes a RoomUpdate with MemberCount and one MessageDto per message; ObserveOn
    /// comes last, so the mapping runs on the stream's thread and only delivery moves to the UI
    /// scheduler.
    /// </summary>
    IObservable<RoomUpdate> ILoaderClient.SubscribeToDiscordMessages()
    {
        return SubscribeToDiscordMessages()
            .Select(x => new RoomUpdate
            {
                MemberCount = x.MemberCount,
                Messages = x.Messages.Select(y => new MessageDto { Id = y.Id, Username = y.Username, Content = y.Content, Timestamp = y.Timestamp }).ToArray()
            })
            .ObserveOn(uiScheduler);
    }

    /// <summary>
    /// The same request is reused on every reconnect and retry, and its ChannelId names the stream
    /// in log lines, e.g. SubscribeToChannel-42.
    /// </summary>
    public IObservable<TextMessage> SubscribeToChannel(ChannelSubscriptionRequest request)
    {
        return this.WhenAnyValue(x => x.ActiveClient)
            .Select(
                x => x == null 
                    ? Observable.Empty<TextMessage>()
                    : SubscribeToStream($"SubscribeToChannel-{request.ChannelId}", x, y => y.SubscribeToChannel(request)))
            .Switch();
    }

    /// <summary>
    /// Throws before any call while no channel is configured; otherwise RPC errors surface only
    /// when the returned task is awaited.
    /// </summary>
    public System.Threading.Tasks.Task<TextMessage> SendMessageToChannel(ChannelMessage message)
    {
        if (activeChannel == null)
        {
            throw new InvalidOperationException("Client is not initialized yet");
        }

        return activeClient.SendMessageToChannelAsync(message).ResponseAsync;
    }

    /// <summary>
    /// The call is started only on subscription; items, failure and completion are logged under
    /// streamName, and each resubscription by RetryWithDelay starts a new call through
    /// subscriptionFunc.
    /// </summary>
    private IObservable<T> SubscribeToStream<T, TClient>(string streamName, TClient client, Func<TClient, AsyncServerStreamingCall<T>> subscriptionFunc)
    {
        return Observable.Create<T>(
                observer =>
                {
                    Log.Debug($"[{streamName}] Initializing stream");
                    return subscriptionFunc(client)
                        .ResponseStream
                        .AsObservable()
                        .SubscribeSafe(observer);
                })
            .Do(
                x => { Log.Debug($"[{streamName}] Message received: {x}"); },  
                ex => Log.Error($"[{streamName}] Exception in subscription", ex),
                () => Log.Debug($"[{streamName}] Stream gracefully completed"))
            .RetryWithDelay(RetryTimeout);
    }

    /// <summary>
    /// An invalid setting is logged as a warning and leaves the existing ActiveChannel as it was,
    /// because the exception is caught below.
    /// </summary>
    private void HandleConfig(HubConnectionInfo hubConnection)
    {
        try
        {
            Log.Debug($"EyeHubClient configuration: {hubConnection.DumpToTextRaw()}");
            // Uri must parse as absolute and GrpcPort must lie in 1 to 65535; a relative Uri, or a
            // port of 0 or 70000, is rejected.
            if (!Uri.TryCreate(hubConnection.Uri, UriKind.Absolute, out var uriAddress) || hubConnection.GrpcPort <= 0 || hubConnection.GrpcPort > 0xffff)
            {
                throw new ArgumentException($"Invalid EyeHubClient configuration: {hubConnection.DumpToTextRaw()}");
            }

            var grpcAddress = new UriBuilder()
            {
                Host = uriAddress.Host,
                Scheme = uriAddress.Scheme,
                Port = hubConnection.GrpcPort
            }.Uri;
            
            Log.Debug($"Initializing GRPC connection to {grpcAddress}");
            // Only the host of Uri reaches the channel; its scheme and port are replaced by
            // GrpcPort, and the connection uses ChannelCredentials.Insecure.
            var grpcChannel = new Channel(
                uriAddress.Host, 
                hubConnection.GrpcPort,
                ChannelCredentials.Insecure);
            // Assigning the channel rebuilds the client and restarts state watching through the
            // constructor pipelines.
            ActiveChannel = grpcChannel;
        }
        catch (Exception e)
        {
            Log.Warn("Failed to initialize EyeHubClient configuration", e);
        }
    }
}
