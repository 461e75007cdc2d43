/*
 * Overlay core that shows the state of other auras. Loading hands the saved linked aura names to
 * an evaluator created once per instance, while its save step writes nothing.
 */
using System.Reactive.Linq;
using LorraLia.Shared.Services;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Overlay.ViewModels;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Core.Models;

internal sealed class OverlayDependenciesViewerAuraCore : OverlayAuraCore<OverlayDependenciesViewerProperties, OverlayDependenciesViewerViewModel>
{
    public IAuraListStateEvaluator LinkedAuras { get; } = new AuraListStateEvaluator();

    protected override void VisitSave(OverlayDependenciesViewerProperties target)
    {
    }

    protected override void VisitLoad(OverlayDependenciesViewerProperties source)
    {
        LinkedAuras.SetAuras(source.LinkedAuraNames);
    }

    public override string Name => "Dependencies Viewer";

    public override string Description => "Displays the state of linked auras";
}
