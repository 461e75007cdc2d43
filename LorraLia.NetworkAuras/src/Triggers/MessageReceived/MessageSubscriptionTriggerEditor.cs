/*
 * Shows the latest messages of the trigger being edited. When Source changes, the editor switches
 * to that trigger's Messages. It converts each TextMessage to a ChannelTextMessage and inserts it
 * at the top of a SourceList. It trims the list to MaxMessagesToShow, then binds the list to a
 * read-only collection on the UI scheduler.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive.Concurrency;
using DynamicData;
using ReactiveUI;
using Unity;
using System.Reactive.Linq;
using PoeShared.Scaffolding;
using LorraLia.Shared;
using PoeShared.Logging;
using System.Reactive.Disposables;
using System.Windows.Media.Effects;
using LorraLia.NetworkAuras.Services;

namespace LorraLia.NetworkAuras.Triggers.MessageReceived
{
    internal sealed class MessageSubscriptionTriggerEditor : AuraPropertiesEditorBase<MessageSubscriptionTrigger>
    {
        /// <summary>
        /// The messages of the edited trigger's channel, newest first, shown on the UI scheduler.
        /// </summary>
        public MessageSubscriptionTriggerEditor([Dependency("UiScheduler")] IScheduler uiScheduler)
        {
            var messages = new SourceList<ChannelTextMessage>().AddTo(Anchors);
            this.WhenAnyValue(x => x.Source)
                .Select(x => x?.Messages ?? Observable.Empty<TextMessage>())
                .Switch()
                .Subscribe(x => messages.Edit(list =>
                {
                    // A message without a timestamp gets default(DateTime).
                    list.Insert(0, new ChannelTextMessage { Username = x.Username, Content = x.Content, Timestamp = x.Timestamp?.ToDateTime() ?? default, ChannelId = x.ChannelId });
                    // Example: with the limit at 10, the eleventh message pushes the oldest, at
                    // index 10, out. A lowered limit takes effect on the next message.
                    while (list.Count > MaxMessagesToShow)
                    {
                        list.RemoveAt(list.Count - 1);
                    }
                }))
                .AddTo(Anchors);
            // Changes are marshalled to the UI scheduler before binding, because messages arrive
            // on the service's threads and the collection feeds WPF.
            messages.Connect().ObserveOn(uiScheduler).Bind(out var messageList).Subscribe().AddTo(Anchors);
            Messages = messageList;
        }

        public ReadOnlyObservableCollection<ChannelTextMessage> Messages { get; }
        
        public int MaxMessagesToShow { get; set; } = 10;
    }
}
