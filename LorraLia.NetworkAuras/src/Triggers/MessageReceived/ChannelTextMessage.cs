/*
 * Flat row model for the trigger editor's message list, copied field by field from each received
 * TextMessage.
 */
using System;

namespace LorraLia.NetworkAuras.Triggers.MessageReceived
{
    internal sealed class ChannelTextMessage
    {
        public string Username { get; set; }
        public string Content { get; set; }
        public DateTime Timestamp {  get; set; }
        public string ChannelId { get; set; }
    }
}
