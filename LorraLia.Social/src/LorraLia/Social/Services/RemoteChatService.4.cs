/*
 * Keeps a local, time-ordered copy of remote chat messages in step with room updates pushed by the
 * loader client. Each update is taken as the full current set of messages: cached ids missing from
 * it are removed, the rest are added or replaced, and the member count is copied. A DynamicData
 * pipeline turns each cached message into a RemoteTextMessage and binds the sorted result to
 * Messages. Changes of the client's state are re-raised as ConnectionState notifications, and all
 * subscriptions end with Anchors.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Loader.Api;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Services;
using log4net;
using PoeShared.Scaffolding;
using ReactiveUI;

namespace LorraLia.Social.Services
{
    internal sealed class RemoteChatService : DisposableReactiveObject
    {
        private readonly ILoaderClient loaderClient;

        private static readonly ILog Log = LogManager.GetLogger(typeof(RemoteChatService));

        private int memberCount;

        private readonly SourceCache<MessageDto, ulong> receivedMessagesSource;

        private readonly ReadOnlyObservableCollection<RemoteTextMessage> messages;
        public ReadOnlyObservableCollection<RemoteTextMessage> Messages => messages;

        public ConnectionState? ConnectionState => loaderClient.State;

        public int MemberCount
        {
            get => memberCount;
            private set => this.RaiseAndSetIfChanged(ref memberCount, value);
        }

        private void EventObserver(RoomUpdate result)
        {
            var messageEvents = result.Messages.EmptyIfNull().ToArray();
            Log.Debug($"Received update, current state:{Messages.Count} => total:{messageEvents.Count()}");
            // The id list is built in full before any removal. Example: cache {1,2,3} and update
            // {2,3,4} removes 1, then AddOrUpdate refreshes 2 and 3 and adds 4; an empty update
            // clears the cache.
            receivedMessagesSource.Items.Select(x => x.Id).Except(messageEvents.Select(x => x.Id)).ToArray().ForEach(RemoveOutdatedEvent);
            receivedMessagesSource.AddOrUpdate(messageEvents);
            MemberCount = result.MemberCount;
        }

        private void RemoveOutdatedEvent(ulong messageId)
        {
            receivedMessagesSource.RemoveKey(messageId);
        }

        public RemoteChatService(ILoaderClient loaderClient)
        {
            this.loaderClient = loaderClient;

            // Keyed by Id, so a repeated id in one update leaves a single entry.
            receivedMessagesSource = new SourceCache<MessageDto, ulong>(x => x.Id).AddTo(Anchors);
            receivedMessagesSource
                .Connect()
                .Transform(x => new RemoteTextMessage {Content = x.Content, Username = x.Username, Timestamp = x.Timestamp.ToDateTime()})
                .SortAndBind(out messages, SortExpressionComparer<RemoteTextMessage>.Ascending(x => x.Timestamp))
                .Subscribe()
                .AddTo(Anchors);
            this.loaderClient
                .SubscribeToDiscordMessages()
                .Subscribe(EventObserver)
                .AddTo(Anchors);
            this.loaderClient
                .WhenAnyValue(x => x.State)
                .Subscribe(x =>
                {
                    Log.Debug($"State updated, current {ConnectionState}");
                    // ConnectionState only reads loaderClient.State and raises nothing itself, so
                    // this forwards each state change to binders.
                    this.RaisePropertyChanged(nameof(ConnectionState));
                })
                .AddTo(Anchors);
        }
    }
}
