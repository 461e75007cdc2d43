// The loader's own shared contract (no file of the first commit holds it), written from its callers in LorraLia.Social.
using System;
using System.ComponentModel;
using LorraLia.Loader.Api;
using LorraLia.Loader.Shared.Api;

namespace LorraLia.Loader.Shared.Services;

/// <summary>
/// The hub connection as the social feed uses it: its state, and the stream of channel updates it
/// relays.
/// </summary>
public interface ILoaderClient : INotifyPropertyChanged
{
    ConnectionState State { get; }

    IObservable<RoomUpdate> SubscribeToDiscordMessages();
}
