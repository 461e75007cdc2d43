/*
 * Keeps a keyed cache of chat messages in step with snapshots from a group chat monitor and
 * exposes the member count with change notification. Each snapshot is treated as the full message
 * list: missing ids are removed, the rest added or updated.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using DynamicData;
using LorraLia.Loader.Api;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Services;
using PoeShared;
using PoeShared.Scaffolding;
using PoeShared.Logging;

namespace LorraLia.Social.Services;

internal sealed class RemoteMessageFeed : DisposableReactiveObject
{
    private static readonly IFluentLog Log = typeof(RemoteMessageFeed).PrepareLogger();

    private readonly IGroupChatMonitor impl;

    private int memberCount;

    /// <summary>
    /// Keyed by message id, so a snapshot entry with a known id replaces the cached one.
    /// </summary>
    private readonly SourceCache<ChatMessage, ulong> messages = new(x => x.Id);

    private readonly ReadOnlyObservableCollection<RemoteTextMessage> messagesCollection;

    public ReadOnlyObservableCollection<RemoteTextMessage> Messages => messagesCollection;

    public ConnectionState? ConnectionState => impl.State;

    public int MemberCount
    {
        get => memberCount;
        private set => RaiseAndSetIfChanged(ref memberCount, value);
    }

    private void ProcessData(ChatDataSnapshot data)
    {
        // A null message list counts as empty, which removes every cached message.
        var updatedMessages = data.Messages?.ToArray() ?? Array.Empty<ChatMessage>();
        
        Log.Debug($"Updated messages - state {Messages.Count}, updated {updatedMessages.Count()}");
        
        // Ids are copied to an array first so removal doesn't change the cache while it is
        // enumerated.
        messages.Items
            .Select(x => x.Id)
            .Except(updatedMessages.Select(x => x.Id))
            .ToArray()
            .ForEach(FindAndHideMessage);
        
        messages.AddOrUpdate(updatedMessages);

        MemberCount = data.MemberCount;
    }

    private void FindAndHideMessage(ulong id)
    {
        messages.RemoveKey(id);
    }
}
