// Stand-in for the hub's gRPC service (LorraLiaService): relays each message sent to a channel to
// that channel's subscribers. It keeps no history and has no Discord feed.
using System;
using System.Collections.Concurrent;
using System.Threading.Channels;
using System.Threading.Tasks;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using LorraLia.Loader.Shared.Api;
using PoeShared.Scaffolding;

namespace EyeHub;

public sealed class ChannelRelay : LorraLiaService.LorraLiaServiceBase
{
    private readonly ConcurrentDictionary<Channel<TextMessage>, string> subscribers = new();

    public override Task<Empty> CheckVersion(VersionRequest request, ServerCallContext context)
    {
        return Task.FromResult(new Empty());
    }

    public override async Task GetMessages(Empty request, IServerStreamWriter<MessagesUpdate> responseStream, ServerCallContext context)
    {
        await Task.Delay(System.Threading.Timeout.Infinite, context.CancellationToken).ContinueWith(_ => { });
    }

    public override async Task SubscribeToChannel(ChannelSubscriptionRequest request, IServerStreamWriter<TextMessage> responseStream, ServerCallContext context)
    {
        var queue = System.Threading.Channels.Channel.CreateUnbounded<TextMessage>();
        subscribers[queue] = request.ChannelId;
        try
        {
            await foreach (var message in queue.Reader.ReadAllAsync(context.CancellationToken))
            {
                await responseStream.WriteAsync(message);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            subscribers.TryRemove(queue, out _);
        }
    }

    public override Task<TextMessage> SendMessageToChannel(ChannelMessage request, ServerCallContext context)
    {
        var message = new TextMessage
        {
            ChannelId = request.ChannelId,
            Username = request.Username,
            Content = request.Content,
            Timestamp = Timestamp.FromDateTime(DateTime.UtcNow)
        };
        foreach (var (queue, channelId) in subscribers)
        {
            if (channelId == request.ChannelId)
            {
                queue.Writer.TryWrite(message);
            }
        }
        return Task.FromResult(message);
    }
}
