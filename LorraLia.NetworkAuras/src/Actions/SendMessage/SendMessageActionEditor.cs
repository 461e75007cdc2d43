/*
 * Editor registered for SendMessageAction, built on the shared aura properties editor, exposing a
 * GenerateChannelId command for its view.
 */
using PoeShared.Logging;
using LorraLia.Shared;
using PoeShared.Scaffolding.WPF;
using JetBrains.Annotations;
using PoeShared.Scaffolding;
using System.Windows;
using System.Windows.Media.Effects;
using PoeShared.Native;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using PoeShared.Prism;
using LorraLia.NetworkAuras.Services;

namespace LorraLia.NetworkAuras.Actions.SendMessage;

[UsedImplicitly]
internal sealed class SendMessageActionEditor : AuraPropertiesEditorBase<SendMessageAction>
{
    public CommandWrapper GenerateChannelId { get; } = CommandWrapper.Create(() => {});

}
