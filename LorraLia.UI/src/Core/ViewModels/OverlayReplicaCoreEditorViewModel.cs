/*
 * Two editor view models specialise AuraPropertiesEditorBase, one for OverlayReplicaCoreModel and
 * one for TextOverlayPropertiesVisitor. Neither constructor has a body, and the text editor's
 * constructor receives a scheduler that Unity resolves under the name "UiScheduler".
 */
using System.Reactive.Concurrency;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using LorraLia.UI.Core.Models;
using PoeShared.Native;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using Unity;

namespace LorraLia.UI.Core.ViewModels;

internal sealed class OverlayReplicaCoreEditorViewModel : AuraPropertiesEditorBase<OverlayReplicaCoreModel>
{
    public OverlayReplicaCoreEditorViewModel()
    {

    }
}

internal sealed class OverlayTextCoreEditorViewModel : AuraPropertiesEditorBase<TextOverlayPropertiesVisitor>
{
    public OverlayTextCoreEditorViewModel(
        [Dependency("UiScheduler")]
        IScheduler uiScheduler)
    {
    }
}
