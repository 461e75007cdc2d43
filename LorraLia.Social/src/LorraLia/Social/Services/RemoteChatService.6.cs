/*
 * Keeps a local cache of chat messages, keyed by id, in step with full chat snapshots and exposes
 * the connection state and member count. Each update is treated as the complete list: cached ids
 * missing from it are removed, then the rest are added or updated, then the member count is set.
 */
#pragma warning disable CS0612 // 'member' is obsolete
using System;
using System.Collections.ObjectModel;
using System.Linq;
using DynamicData;
using LorraLia.Loader.Api;
using LorraLia.Loader.Shared;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Services;
using LorraLia.Shared.Services;
using log4net;
using PoeShared;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Services;

namespace LorraLia.Social.Services;

internal sealed class RemoteChatService : DisposableReactiveObject
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(RemoteChatService));
    private readonly GrpcClient grpcClient;
    private int memberCount;
    /// <summary>
    /// Keyed by message Id, so a repeated Id replaces the cached message instead of duplicating it.
    /// </summary>
    private readonly SourceCache<ChatMessageDto, ulong> messagesSource;
    private readonly ReadOnlyObservableCollection<RemoteTextMessage> messages;

    public ReadOnlyObservableCollection<RemoteTextMessage> Messages => messages;

    public ConnectionState? ConnectionState => grpcClient.State;

    public int MemberCount
    {
        get => memberCount;
        private set => this.RaiseAndSetIfChanged(ref memberCount, value);
    }

    private void HandleUpdatePayload(ChatUpdateDto payload)
    {
        // A null Messages list becomes empty, so every cached message is removed.
        var newMessages = payload.Messages.EmptyIfNull().ToArray();
        Log.Debug($"[{nameof(ChatViewModel)}] {nameof(Messages)} contains {Messages.Count} messages, received updated chat payload with {newMessages.Count()} messages");

        // Example: cache holds ids 1, 2, 3 and the payload has 2, 3, 4; id 1 is removed, 2 and 3
        // are updated, 4 is added.
        var obsolete = messagesSource.Items.Select(x => x.Id)
            .Except(newMessages.Select(x => x.Id))
            .ToArray();

        obsolete.ForEach(RemoveChatMessage);
        
        var tmp = newMessages.ToArray();
        messagesSource.AddOrUpdate(tmp);
        MemberCount = payload.MemberCount;
    }

    private void RemoveChatMessage(ulong id)
    {
        messagesSource.RemoveKey(id);
    }
}
