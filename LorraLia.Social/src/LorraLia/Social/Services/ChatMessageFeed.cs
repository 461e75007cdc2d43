/*
 * Keeps a keyed cache of chat messages in step with message batches and tracks a member count,
 * exposing a read-only message collection and the client's connection state. Each batch is treated
 * as the full current set: ids missing from it are removed first, then its messages are added or
 * updated, and the member count is replaced.
 */
using System.Collections.ObjectModel;
using System.Linq;
using DynamicData;
using LorraLia.Loader.Api;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Services;
using log4net;
using PoeShared.Scaffolding;

namespace LorraLia.Social.Services
{
    internal sealed class ChatMessageFeed : DisposableReactiveObject
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ChatMessageFeed));

        private readonly IRuntimeUserClient runtimeUserClient;
        private int memberCount;
        private readonly SourceCache<ChatMessage, ulong> messagesCache;
        private readonly ReadOnlyObservableCollection<RemoteTextMessage> messages;

        public ReadOnlyObservableCollection<RemoteTextMessage> Messages => messages;

        public ConnectionState? ConnectionState => runtimeUserClient.State;

        public int MemberCount
        {
            get => memberCount;
            private set => RaiseAndSetIfChanged(ref memberCount, value);
        }

        private void OnChatMessages(ChatMessages messagesBatch)
        {
            // A null message list becomes empty, so such a batch clears the cache.
            var newMessages = messagesBatch.Messages.EmptyIfNull().ToArray();
            
            Log.Debug($"[{nameof(ChatMessageFeed)}][{Messages.Count}] Received ChatMessages subscription event, new messages: {newMessages.Count()}");

            // ToArray snapshots the stale ids before any removal; for a cache {1,2,3} and a batch
            // {2,4}, ids 1 and 3 are removed and the cache ends as {2,4}.
            messagesCache.Items
                .Select(x => x.Id)
                .Except(newMessages.Select(x => x.Id))
                .ToArray()
                .ForEach(RemoveMessage);
            
            messagesCache.AddOrUpdate(newMessages);
            MemberCount = messagesBatch.MemberCount;
        }

        private void RemoveMessage(ulong id)
        {
            messagesCache.RemoveKey(id);
        }
    }
}
