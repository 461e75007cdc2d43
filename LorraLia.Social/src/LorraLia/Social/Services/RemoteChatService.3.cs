/*
 * Keeps a keyed message cache in step with chat snapshots. Each update drops cached messages whose
 * id is missing from the snapshot, adds or replaces the rest by id, and stores the member count.
 */
using System;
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
    internal sealed class RemoteChatService : DisposableReactiveObject
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RemoteChatService));

        private readonly ITwitchClient twitchClient;

        private int memberCount;
        /// <summary>
        /// Keyed by message id, so a repeated id replaces its entry instead of adding another.
        /// </summary>
        private readonly SourceCache<ClusterTextMessage, ulong> messagesSource = new(x => x.Id);
            
        public ReadOnlyObservableCollection<RemoteTextMessage> Messages { get;  }
        public ConnectionState? ConnectionState => twitchClient.State;

        public int MemberCount
        {
            get => memberCount;
            // Raises change notification only when the value differs.
            private set => RaiseAndSetIfChanged(ref memberCount, value);
        }

        private void HandleMessagesUpdated(ClusterChatMessage arg)
        {
            // A null message list counts as empty, which removes every cached message.
            var messages = arg.Messages.EmptyIfNull().ToArray();

            Log.Debug($"{nameof(HandleMessagesUpdated)}, ReadOnlyObservableCollection:{Messages.Count}, RemoteTextMessage:{messages.Count()}");

            // Example: cache ids 1, 2, 3 and snapshot ids 2, 3, 4 give removal of 1; the id list
            // is fixed before any removal.
            messagesSource.Items.Select(x => x.Id)
                .Except(messages.Select(x => x.Id))
                .ToArray()
                .ForEach(RemoveMessageById);

            messagesSource.AddOrUpdate(messages);
            MemberCount = arg.MemberCount;
        }

        private void RemoveMessageById(ulong x)
        {
            messagesSource.RemoveKey(x);
        }
    }
}
