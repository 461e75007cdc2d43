/*
 * Carries one received text message: who sent it, its text and when it was sent, with the name and
 * text marked as never null.
 */
using System;
using JetBrains.Annotations;

namespace LorraLia.Social.Services;

internal sealed class RemoteTextMessage
{
    [NotNull]
    public string Username { get; set; }
    
    [NotNull]
    public string Content { get; set; }
    
    public DateTime Timestamp { get; set; }
}
