/*
 * Keeps remote messages in a cache keyed by each message's Id, so each id holds at most one entry.
 * It exposes them as a read-only collection of text messages, along with a member count and the
 * state of the loader connection it was given. Removal goes through the same Id key the cache was
 * built with.
 */
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using LorraLia.Loader.Api;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Services;
using JetBrains.Annotations;
using DynamicData;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using ReactiveUI;

namespace LorraLia.Social.Services;

internal sealed class MessageFeed : DisposableReactiveObject
{
    private static readonly IFluentLog Log = typeof(MessageFeed).PrepareLogger();

    private readonly LoaderConnectionBase authorizedClient;
    private readonly SourceCache<RemoteMessageDto, ulong> messagesCache =
        new(x => x.Id);
    private readonly ReadOnlyObservableCollection<RemoteTextMessage> messages;
    private int memberCount;

    public ReadOnlyObservableCollection<RemoteTextMessage> Messages => messages;
    
    /// <summary>
    /// The cast needs the client to be a LoaderConnection at runtime, and any other
    /// LoaderConnectionBase type throws InvalidCastException here.
    /// </summary>
    public ConnectionState? ConnectionState => ((LoaderConnection)authorizedClient).State;

    public int MemberCount
    {
        get => memberCount;
        private set
        {
            // Returning early on an equal value means bindings hear PropertyChanged only on a real
            // change; setting 5 over 5 raises nothing.
            if (memberCount == value)
            {
                return;
            }

            memberCount = value;
            RaisePropertyChanged(nameof(MemberCount));
        }
    }

    private void RemoveMessage(ulong id)
    {
        messagesCache.RemoveKey(id);
    }
}
