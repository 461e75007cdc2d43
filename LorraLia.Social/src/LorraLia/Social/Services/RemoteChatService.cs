/*
 * Keeps a keyed cache of chat messages and a member count in step with room-state snapshots.
 * ApplyRoomState treats each snapshot as complete: cached messages whose Id it lacks are removed,
 * the rest are added or updated by key, then the member count is set. ConnectionState reads the
 * state from chatClient cast to qfktybxfhv.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Loader.Api;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Services;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using Unity;

namespace LorraLia.Social.Services
{
    internal sealed class RemoteChatService : DisposableReactiveObject
    {
        private static readonly IFluentLog Log = typeof(RemoteChatService).PrepareLogger();
        private readonly qfktybxfhu chatClient;
        private int memberCount;
        private readonly SourceCache<qfktybxfhq, ulong> messagesSource;
        private readonly System.Collections.ObjectModel.ReadOnlyObservableCollection<RemoteTextMessage> messages;

        private void ApplyRoomState(qfktybxfhp state)
        {
            // A null Messages list becomes an empty array, so such a snapshot removes every cached
            // message.
            var s = state.Messages?.EmptyIfNull().ToArray() ?? new qfktybxfhq[0];
            Log.Debug($"Old messages: {(object) "FIXME"}, current {Messages.Count}, incoming {s.Count()}");
            // ToArray collects the stale ids before removal starts. With cached ids {1,2,3} and
            // incoming {2,4}, ids 1 and 3 are removed, then the next line updates 2 and adds 4.
            messagesSource.Items.Select(x => x.Id).Except(s.Select(x => x.Id)).ToArray().ForEach(RemoveMessage);
            messagesSource.AddOrUpdate(s);
            MemberCount = state.MemberCount;
        }

        private void RemoveMessage(ulong messageId)
        {
            messagesSource.RemoveKey(messageId);
        }

        public System.Collections.ObjectModel.ReadOnlyObservableCollection<RemoteTextMessage> Messages => messages;

        public ConnectionState? ConnectionState => ((qfktybxfhv) chatClient).State;

        public int MemberCount
        {
            get { return memberCount; }
            // Change notification is raised only when the count actually differs.
            private set { RaiseAndSetIfChanged(ref memberCount, value); }
        }
    }
}
