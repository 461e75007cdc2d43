// Stand-in for the hub's gRPC service (LorraLiaService): relays each message sent to a channel to
// that channel's subscribers, keeping no history. Its Discord feed holds only the posts given to
// PostToFeed; each update carries them all, with the number of feed readers as member count.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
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
    private readonly ConcurrentDictionary<Channel<MessagesUpdate>, bool> feedReaders = new();
    private readonly List<TextMessage> posts = new();

    public override Task<Empty> CheckVersion(VersionRequest request, ServerCallContext context)
    {
        return Task.FromResult(new Empty());
    }

    public void PostToFeed(string username, string content)
    {
        lock (posts)
        {
            posts.Add(new TextMessage { Id = (ulong) posts.Count + 1, Username = username, Content = content, Timestamp = Timestamp.FromDateTime(DateTime.UtcNow) });
            foreach (var reader in feedReaders.Keys)
            {
                reader.Writer.TryWrite(FeedUpdate());
            }
        }
    }

    private MessagesUpdate FeedUpdate() => new() { Messages = { posts }, MemberCount = feedReaders.Count };

    public override async Task GetMessages(Empty request, IServerStreamWriter<MessagesUpdate> responseStream, ServerCallContext context)
    {
        var queue = System.Threading.Channels.Channel.CreateUnbounded<MessagesUpdate>();
        lock (posts)
        {
            feedReaders[queue] = true;
            queue.Writer.TryWrite(FeedUpdate());
        }
        try
        {
            await foreach (var update in queue.Reader.ReadAllAsync(context.CancellationToken))
            {
                await responseStream.WriteAsync(update);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            feedReaders.TryRemove(queue, out _);
        }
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
