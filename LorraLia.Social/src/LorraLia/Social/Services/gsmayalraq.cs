/*
 * Exposes text messages held for a connection as a read-only observable collection, together with
 * that connection's state and a member count; the messages sit in a cache keyed by a ulong id, so
 * removal goes by that id.
 */
using LorraLia.Loader.Api;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Services;
using PoeShared.Scaffolding;
using System.Collections.ObjectModel;
using DynamicData;
using DynamicData.Binding;
using PoeShared.Logging;
using ReactiveUI;

namespace LorraLia.Social.Services;

internal sealed class gsmayalraq : DisposableReactiveObject
{
	private static readonly IFluentLog Log = typeof(gsmayalraq).PrepareLogger();

	private readonly whmaedsnji connection;
	private readonly SourceCache<whmaedsniz, ulong> messagesSource;
	private readonly ReadOnlyObservableCollection<RemoteTextMessage> messages;
	private int memberCount;

	public ReadOnlyObservableCollection<RemoteTextMessage> Messages => messages;

	/// <summary>
	/// Nullable because the connection's State is passed through unchanged, null included.
	/// </summary>
	public ConnectionState? ConnectionState => connection.State;

	public int MemberCount => memberCount;

	private void RemoveMessage(ulong id)
	{
		messagesSource.RemoveKey(id);
	}
}
