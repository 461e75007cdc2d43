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

namespace LorraLia.NetworkAuras.Triggers.MessageReceived
{
    public sealed class MessageSubscriptionTrigger : AuraTriggerBase<MessageSubscriptionTriggerProperties>
    {
        public override string TriggerName => "Network: New message";

        public override string TriggerDescription => "Allows to write and read messages from PoE chat in all Auras";

        public IObservable<TextMessage> Messages { get; }

        public TextMessage LastMessage { get; private set; }

        /// <summary>
        /// Matched against incoming text on the channel to turn the trigger on.
        /// </summary>
        [AuraProperty]
        public string ActivationText { get; set; }

        /// <summary>
        /// Matched against incoming text on the channel to turn the trigger off.
        /// </summary>
        [AuraProperty]
        public string DeactivationText { get; set; }

        public bool DeactivateAutomatically { get; set; }

        [AuraProperty]
        public string ChannelId { get; set; }


        public ChannelState? State { get; }

        /// <summary>
        /// Copies the four settings into the saved properties before the base class adds its own
        /// fields.
        /// </summary>
        protected override void VisitSave(MessageSubscriptionTriggerProperties source)
        {
            source.ActivationText = ActivationText;
            source.DeactivationText = DeactivationText;
            // DeactivateAutomatically has no AuraProperty attribute but is still saved and
            // restored here.
            source.DeactivateAutomatically = DeactivateAutomatically;
            source.ChannelId = ChannelId;
            base.VisitSave(source);
        }


        /// <summary>
        /// Mirrors VisitSave field for field; a setting added to one method and not the other is
        /// lost on reload.
        /// </summary>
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
