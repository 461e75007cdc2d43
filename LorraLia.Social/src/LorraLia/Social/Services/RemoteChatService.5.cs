/*
 * Keeps a cache of chat messages keyed by id in step with room snapshots. Each snapshot removes
 * cached messages whose ids it no longer holds, upserts the rest and copies its member count into
 * a property that raises change notifications.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Loader.Api;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Services;
using LorraLia.Shared;
using JetBrains.Annotations;
using log4net;
using PoeShared.Scaffolding;

namespace LorraLia.Social.Services
{
    internal sealed class RemoteChatService : DisposableReactiveObject
    {
        private readonly LoaderClientBase partyService;
        /// <summary>
        /// Keying by Id makes a snapshot message with a known id replace the cached one instead of
        /// duplicating it.
        /// </summary>
        private readonly SourceCache<LoaderChatMessage, ulong> messagesSource = new(x => x.Id);
        private static readonly ILog Log = LogManager.GetLogger(typeof(RemoteChatService));
        
        public ReadOnlyObservableCollection<RemoteTextMessage> Messages { get; }

        public ConnectionState? ConnectionState => ((LoaderClient)partyService).State;

        private int memberCount;
        public int MemberCount
        {
            get => memberCount;
            private set => RaiseAndSetIfChanged(ref memberCount, value);
        }
        
        private void HandlePartyStateChanged(RoomSnapshot partyData)
        {
            // A null message list counts as empty, which removes every cached message.
            var messageArray = partyData.Messages.EmptyIfNull().ToArray();
            Log.Debug($"MembersChanged: Users: {Messages.Count}, incoming: {messageArray.Count()}");
            // ToArray materializes the ids before removal so the cache is not changed while Except
            // is still reading it; for example, cache {1,2,3} and snapshot {2,4} remove 1 and 3,
            // and the upsert then leaves {2,4}.
            messagesSource.Items.Select(x => x.Id)
                .Except(messageArray.Select(x => x.Id))
                .ToArray()
                .ForEach(RemoveMessage);
            
            
            messagesSource.AddOrUpdate(messageArray);
            MemberCount = partyData.MemberCount;
        }

        private void RemoveMessage(ulong id)
        {
            messagesSource.RemoveKey(id);
        }
    }
}
