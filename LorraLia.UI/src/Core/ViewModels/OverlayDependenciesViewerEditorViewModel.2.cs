/*
 * Editor for the dependencies viewer core, exposing a selector for the auras it links to.
 */
using LorraLia.Shared;
using LorraLia.Shared.ViewModels;
using LorraLia.UI.Core.Models;
using PoeShared.Scaffolding.WPF;

namespace LorraLia.UI.Core.ViewModels;

internal sealed class OverlayDependenciesViewerEditorViewModel : AuraPropertiesEditorBase<OverlayDependenciesViewerAuraCore>
{
    public IAuraListSelectorViewModel AuraListSelector { get; }
}
