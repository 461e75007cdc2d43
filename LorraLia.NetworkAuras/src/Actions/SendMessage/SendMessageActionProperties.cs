/*
 * Serializable copy of the action's Text and ChannelId, written by VisitSave and read by
 * VisitLoad.
 */
using System;
using LorraLia.Shared;
using PoeShared;

namespace LorraLia.NetworkAuras.Actions.SendMessage;

[Serializable]
public sealed class SendMessageActionProperties : AuraActionPropertiesBase
{
    public string Text { get; set; }

    public string ChannelId { get; set; }

    public override int Version { get; set; } = 5;
}
