/*
 * Holds a read-only collection of remote text messages, a connection state that may be null, and a
 * member count, as a disposable reactive object.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using LorraLia.Loader.Api;
using LorraLia.Loader.Shared;
using LorraLia.Loader.Shared.Api;
using LorraLia.Shared.Helpers;
using LorraLia.Shared.Services;
using PoeShared;
using PoeShared.Scaffolding;

namespace LorraLia.Social.Services;

internal sealed class RemoteMessageSource : DisposableReactiveObject
{
    /// <summary>
    /// Callers can observe changes to this collection but cannot add or remove messages through it.
    /// </summary>
    public ReadOnlyObservableCollection<RemoteTextMessage> Messages { get; }
    public ConnectionState? ConnectionState { get; }
    public int MemberCount { get; }
}
