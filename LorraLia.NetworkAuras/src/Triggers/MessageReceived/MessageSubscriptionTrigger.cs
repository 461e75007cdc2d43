/*
 * Turns channel messages into the aura's trigger state. The constructor builds Messages from
 * ChannelId. One subscription, tied to Anchors, records every message in LastMessage and sets
 * TriggerValue from it. Each further subscriber to Messages, such as the editor, runs the Select
 * again and makes its own SubscribeToChannel call. VisitSave and VisitLoad persist the four
 * settings, including ChannelId, so loading a saved trigger resubscribes it.
 */
using PoeShared.Scaffolding;


using LorraLia.Shared;

using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Prism;
using Grpc.Core;
using System.Reactive;
using System.Reactive.Linq;
using LorraLia.NetworkAuras.Services;
using System;
using ReactiveUI;

namespace LorraLia.NetworkAuras.Triggers.MessageReceived
{
    public sealed class MessageSubscriptionTrigger : AuraTriggerBase<MessageSubscriptionTriggerProperties>
    {
        public MessageSubscriptionTrigger(IMessageService messageService)
        {
            // The channel is subscribed anew whenever ChannelId changes; without a channel there
            // are no messages.
            Messages = this.WhenAnyValue(x => x.ChannelId)
                .Select(x => string.IsNullOrEmpty(x) ? Observable.Empty<TextMessage>() : messageService.SubscribeToChannel(x))
                .Switch();
            Messages
                .Subscribe(x =>
                {
                    LastMessage = x;
                    // The comparison is exact and case-sensitive, and activation is checked first.
                    // With ActivationText "go" and DeactivationText "stop", "go" sets true, "stop"
                    // sets false, and "Go" leaves TriggerValue unchanged. If both texts are equal,
                    // a match sets true.
                    if (x.Content == ActivationText)
                    {
                        TriggerValue = true;
                    }
                    else if (x.Content == DeactivationText)
                    {
                        TriggerValue = false;
                    }
                })
                .AddTo(Anchors);
        }

        public override string TriggerName => "Network: New message";

        public override string TriggerDescription => "Allows to write and read messages from PoE chat in all Auras";

        public IObservable<TextMessage> Messages { get; }

        public TextMessage LastMessage { get; private set; }

        [AuraProperty]
        public string ActivationText { get; set; }

        [AuraProperty]
        public string DeactivationText { get; set; }

        public bool DeactivateAutomatically { get; set; }

        [AuraProperty]
        public string ChannelId { get; set; }


        public ChannelState? State { get; }

        protected override void VisitSave(MessageSubscriptionTriggerProperties source)
        {
            source.ActivationText = ActivationText;
            source.DeactivationText = DeactivationText;
            source.DeactivateAutomatically = DeactivateAutomatically;
            source.ChannelId = ChannelId;
            base.VisitSave(source);
        }


        protected override void VisitLoad(MessageSubscriptionTriggerProperties source)
        {
            ActivationText = source.ActivationText;
            DeactivationText = source.DeactivationText;
            DeactivateAutomatically = source.DeactivateAutomatically;
            ChannelId = source.ChannelId;
            base.VisitLoad(source);
        }
    }
}
