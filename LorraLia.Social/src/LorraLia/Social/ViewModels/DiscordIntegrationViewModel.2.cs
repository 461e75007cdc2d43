/*
 * View-model state for a message panel: a command, an author name, the message list, gRPC channel
 * state, a member count and a new-message flag, all read-only.
 */
using System.Collections.ObjectModel;
using Grpc.Core;
using Markdig;
using PoeShared;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.Services;
using LorraLia.Social.Prism;
using LorraLia.Social.Services;
using PoeShared.Modularity;
using ReactiveUI;
using Unity;

namespace LorraLia.Social.ViewModels
{
    internal sealed class DiscordIntegrationViewModel : DisposableReactiveObject
    {
        public static readonly MarkdownPipeline DefaultPipeline;
        public CommandWrapper OpenDiscordCommand { get; }

        public string AuthorName { get; }

        public ReadOnlyObservableCollection<RemoteTextMessage> Messages { get; }

        public ChannelState? ConnectionState { get; }

        public int MemberCount { get; }

        public bool HasNewMessages { get; }
        
        /// <summary>
        /// This is the only settable instance property, so it is the one value a view binding can
        /// write back.
        /// </summary>
        public bool IsPopupOpen { get; set; }
    }
}
