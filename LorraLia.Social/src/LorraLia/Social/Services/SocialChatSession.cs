/*
 * Mirrors each incoming chat room snapshot into a keyed message cache and exposes the room's
 * member count with change notification. PrepareMessages drops cached messages missing from the
 * snapshot, upserts the snapshot's messages by Id, then updates MemberCount.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Loader.Api;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Services;
using LorraLia.Shared.Services;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using System.Collections.ObjectModel;

namespace LorraLia.Social.Services;

internal sealed class SocialChatSession : DisposableReactiveObject
{
    private static readonly IFluentLog Log = typeof(SocialChatSession).PrepareLogger();
    
    private readonly ConnectionClient connectionClient;
    /// <summary>
    /// Keyed by Id, so AddOrUpdate replaces a record with a matching Id instead of adding a
    /// duplicate.
    /// </summary>
    private readonly SourceCache<ChatMessageRecord, ulong> messagesCache = new(x => x.Id);
    
    private int memberCount;
    private readonly ReadOnlyObservableCollection<RemoteTextMessage> messages;

    public ReadOnlyObservableCollection<RemoteTextMessage> Messages => messages;
    public ConnectionState? ConnectionState => ((IConnectionStatus)connectionClient).State;

    public int MemberCount
    {
        get => memberCount;
        // Change notification fires only when the count actually differs.
        private set => RaiseAndSetIfChanged(ref memberCount, value);
    }

    private void PrepareMessages(ChatRoomUpdate socialMessages)
    {
        var messages = socialMessages.Messages.EmptyIfNull().ToArray();
        Log.Debug($"[{nameof(RealityCheckClient)}] Preparing {Messages.Count} messages for UI, Inbound: {messages.Count()}");
        // Stale Ids are copied to an array before removal so the cache isn't changed while being
        // enumerated. Example: cache {1,2,3}, inbound {2,4} removes 1 and 3, then the upsert
        // leaves {2,4}.
        messagesCache.Items.Select(x => x.Id).Except(messages.Select(x => x.Id))
           .ToArray()
           .ForEach(DoRemoveMessage);
        
        messagesCache.AddOrUpdate(messages);

        MemberCount = socialMessages.MemberCount;
    }

    private void DoRemoveMessage(ulong id)
    {
        messagesCache.RemoveKey(id);
    }
}
