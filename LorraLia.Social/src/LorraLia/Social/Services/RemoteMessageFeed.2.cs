/*
 * Keeps a local message cache in step with batches from a loader client: each batch becomes the
 * full cached set, and the member count is updated with change notification only when it differs.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DynamicData;
using LorraLia.Loader.Api;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Services;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Scaffolding;

namespace LorraLia.Social.Services;

internal sealed class RemoteMessageFeed : DisposableReactiveObject
{
    private static readonly IFluentLog Log = typeof(RemoteMessageFeed).PrepareLogger();
    private readonly LoaderClient _loaderClient;
    private readonly SourceCache<LoaderChatMessage, ulong> messages;
    private int memberCount;

    private void OnChatDataReceived(LoaderMessageBatch batch)
    {
        // A null message list counts as empty, so every cached message is then removed.
        var newMessages = (batch.Messages ?? Enumerable.Empty<LoaderChatMessage>()).ToArray();
        Log.Debug($"[{nameof(RemoteMessageFeed)}] Received chat history, current msg count: {Messages.Count}, new msg count: {newMessages.Count()}");
        // ToArray snapshots the stale ids so the cache isn't changed while it is being read; cache
        // {1,2,3} with batch {2,4} removes 1 and 3, then updates 2 and adds 4.
        messages.Items
            .Select(x => x.Id)
            .Except(newMessages.Select(x => x.Id))
            .ToArray()
            .ForEach(RemoveMessage);

        messages
            .AddOrUpdate(newMessages);

        MemberCount = batch.MemberCount;
    }

    public ReadOnlyObservableCollection<RemoteTextMessage> Messages { get; }

    /// <summary>
    /// The cast throws if the client isn't a StatefulLoaderClient.
    /// </summary>
    public ConnectionState? ConnectionState => ((StatefulLoaderClient)_loaderClient).State;

    public int MemberCount
    {
        get => memberCount;
        private set => RaiseAndSetIfChanged(ref memberCount, value);
    }

    private void RemoveMessage(ulong messageId)
    {
        messages.RemoveKey(messageId);
    }
}
