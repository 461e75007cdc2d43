/*
 * Serializable settings of MessageSubscriptionTrigger, filled by its VisitSave and applied by
 * VisitLoad.
 */
using System;
using LorraLia.Shared;

namespace LorraLia.NetworkAuras.Triggers.MessageReceived;

[Serializable]
public sealed class MessageSubscriptionTriggerProperties : AuraTriggerPropertiesBase
{
    public string ActivationText { get; set; }

    public string DeactivationText { get; set; }

    public bool DeactivateAutomatically { get; set; }

    public string ChannelId { get; set; }

    public override int Version { get; set; } = 5;
}
