/*
 * Exposes three read-only values: a message collection, a nullable gRPC ChannelState that may be
 * absent, and a member count.
 */
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Grpc.Core;
using PoeShared.Logging;
using PoeShared.Scaffolding;

namespace LorraLia.Social.Services
{
    internal sealed class RemoteMessageSource : DisposableReactiveObject
    {
        public ReadOnlyObservableCollection<RemoteTextMessage> Messages { get; }

        public ChannelState? ConnectionState { get; }

        public int MemberCount { get; }
    }
}
