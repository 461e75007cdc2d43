/*
 * Keeps a sorted, bindable list of remote text messages in step with snapshots pushed by the
 * transport. Each snapshot replaces the cache's contents: ids it lacks are removed, its entries
 * are added or updated by Id, and the member count is copied. The cache pipeline maps entries to
 * RemoteTextMessage and keeps Messages ordered by timestamp. All subscriptions are tied to
 * Anchors.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Loader.Api;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Services;
using JetBrains.Annotations;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using ReactiveUI;

namespace LorraLia.Social.Services;

internal sealed class RemoteMessageFeed :DisposableReactiveObject 
{
    private readonly SourceCache<mincamhlxw, ulong> messagesCache;
    private readonly ReadOnlyObservableCollection<RemoteTextMessage> messages;
    private readonly IRemoteTransport transport;
    private int memberCount;

    private static readonly IFluentLog Log = typeof(RemoteMessageFeed).PrepareLogger();

    public RemoteMessageFeed(IRemoteTransport transport)
    {
        this.transport = transport;
        // Keyed by Id, so an id repeated in a later snapshot updates the existing entry rather
        // than adding a second one.
        messagesCache = new SourceCache<mincamhlxw, ulong>(x => x.Id).AddTo(Anchors);
        // Built before the transport subscription, so snapshots arriving at once already flow into
        // Messages.
        messagesCache
            .Connect()
            .Transform(x => new RemoteTextMessage {Content = x.Content, Username = x.Username, Timestamp = x.Timestamp.ToDateTime()})
            .SortAndBind(out messages, SortExpressionComparer<RemoteTextMessage>.Ascending(x => x.Timestamp))
            .Subscribe()
            .AddTo(Anchors);
        transport.SubscribeToDiscordMessages().Subscribe(HandleSnapshot).AddTo(Anchors);
    }

    public ReadOnlyObservableCollection<RemoteTextMessage> Messages => messages;

    public ConnectionState? ConnectionState => transport.State;

    public int MemberCount
    {
        get => memberCount;
        // Raises a change notification only when the count actually differs.
        private set => base.RaiseAndSetIfChanged(ref memberCount, value);
    }

    private void HandleSnapshot(mincamhlxv snapshot) {
        var newMessages = snapshot.Messages.EmptyIfNull().ToArray();
        Log.Debug(
            $"{Messages.Count} Messages currently present in the cache, new messages (total): {newMessages.Length}, new messages: {newMessages.Count()}");

        // The ids to drop are collected in full before any removal. Example: the cache holds ids
        // 1, 2 and 3 and the snapshot holds 2, 3 and 4, so id 1 is removed here, then ids 2 and 3
        // are updated and id 4 is added.
        messagesCache.Items.Select(x => x.Id).Except(newMessages.Select(x => x.Id)).ToArray().ForEach(RemoveMessage);
        messagesCache.AddOrUpdate(newMessages);
        MemberCount = snapshot.MemberCount;
    }

    private void RemoveMessage(ulong messageId) {
        messagesCache.RemoveKey(messageId);
    }
}
