using System.Collections.ObjectModel;
using System.Reactive.Linq;
using PoeShared.Scaffolding;
using LorraLia.Shared;
using PoeShared.Logging;
using System.Reactive.Disposables;
using System.Windows.Media.Effects;
using LorraLia.NetworkAuras.Services;

namespace LorraLia.NetworkAuras.Triggers.MessageReceived
{
    /// <summary>
    /// Editor for the trigger; lists recent channel messages, read-only, so the view cannot change
    /// them.
    /// </summary>
    internal sealed class MessageSubscriptionTriggerEditor : AuraPropertiesEditorBase<MessageSubscriptionTrigger>
    {
        public ReadOnlyObservableCollection<ChannelTextMessage> Messages { get; }
        
        /// <summary>
        /// Upper bound on how many recent messages the list shows; defaults to ten.
        /// </summary>
        public int MaxMessagesToShow { get; set; } = 10;
    }
}
