/*
 * One message as plain data: sender name, text content and a DateTime, each publicly settable.
 */
using System;
using Newtonsoft.Json;

namespace LorraLia.Social.Services
{
    internal sealed class RemoteTextMessage
    {
        public string Username { get; set; }

        public string Content { get; set; }

        public DateTime Timestamp { get; set; }
    }
}
