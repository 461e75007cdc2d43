/*
 * Holds a chat feed's messages in a cache keyed by message id, next to a read-only collection of
 * remote text messages, a connection service whose state it exposes, and a member count, and
 * removes a message by deleting its id from that cache.
 */
using System.Collections.ObjectModel;
using DynamicData;
using Google.Protobuf.WellKnownTypes;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using ReactiveUI;
using LorraLia.Loader.Api;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Services;

namespace LorraLia.Social.Services;

internal sealed class RemoteChatFeed : DisposableReactiveObject
{
    private static readonly IFluentLog Log = typeof(RemoteChatFeed).PrepareLogger();
    /// <summary>
    /// Keyed by message id, so the cache holds at most one message for each id.
    /// </summary>
    private readonly SourceCache<ChatMessageDto, ulong> messagesSource;
    private readonly ReadOnlyObservableCollection<RemoteTextMessage> messages;
    private readonly ConnectionServiceBase connectionService;
    private int memberCount;

    public System.Collections.ObjectModel.ReadOnlyObservableCollection<RemoteTextMessage> Messages => messages;

    /// <summary>
    /// The stored service must be a ConnectionService; any other subtype makes this getter throw
    /// InvalidCastException.
    /// </summary>
    public ConnectionState? ConnectionState => ((ConnectionService)connectionService).State;

    public int MemberCount => memberCount;

    private void RemoveMessage(ulong messageId)
    {
        messagesSource.RemoveKey(messageId);
    }
}
