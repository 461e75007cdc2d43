/*
 * Keeps a local message cache in step with incoming chat batches and exposes the messages, member
 * count and the loader's connection state. ApplyState treats each batch as the full current set.
 * It first removes cached ids that are missing from the batch, then adds or replaces the batch's
 * messages by id, and finally takes the member count from the batch.
 */
using System.Collections.ObjectModel;
using System.Linq;
using DynamicData;
using LorraLia.Loader.Api;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Services;
using PoeShared.Scaffolding;
using ReactiveUI;
using PoeShared.Logging;

namespace LorraLia.Social.Services
{
    internal sealed class RemoteChatService : DisposableReactiveObject
    {
        private readonly ILoaderService loaderService;
        /// <summary>
        /// Messages are keyed by id, so a repeated id replaces the earlier message instead of
        /// adding a duplicate.
        /// </summary>
        private readonly SourceCache<ChatMessage, ulong> messagesCache = new(x => x.Id);
        private readonly ReadOnlyObservableCollection<RemoteTextMessage> messages;
        private int memberCount;

        private static readonly IFluentLog Log = typeof(RemoteChatService).PrepareLogger();

        public ReadOnlyObservableCollection<RemoteTextMessage> Messages => messages;

        public ConnectionState? ConnectionState => loaderService.State;

        public int MemberCount
        {
            get => memberCount;
            private set => RaiseAndSetIfChanged(ref memberCount, value);
        }

        private void ApplyState(ChatMessageBatch state)
        {
            // A null message list becomes empty, so a batch without messages clears the whole
            // cache.
            var currentIds = state.Messages.EmptyIfNull().ToArray();
            Log.Debug($"{nameof(ChatMessageBatch)}  { Messages.Count}->{currentIds.Count()}");
            
            this.messagesCache.Items
                .Select(x => x.Id)
                .Except(currentIds.Select(x => x.Id))
                .ToArray()
                .ForEach(RemoveMessage);

            this.messagesCache.AddOrUpdate(currentIds);
            MemberCount = state.MemberCount;
        }

        private void RemoveMessage(ulong id)
        {
            this.messagesCache.RemoveKey(id);
        }
    }
}
