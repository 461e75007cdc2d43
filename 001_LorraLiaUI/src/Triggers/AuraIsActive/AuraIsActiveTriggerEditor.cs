using LorraLia.Shared;
using LorraLia.Shared.ViewModels;
using PoeShared.Scaffolding;
using ReactiveUI;

namespace LorraLia.UI.Triggers.AuraIsActive;

internal sealed class AuraIsActiveTriggerEditor : AuraPropertiesEditorBase<AuraIsActiveTrigger>
{
    /// <summary>
    /// Exposes the evaluator editor so the view can bind to the list of linked auras.
    /// </summary>
    public IAuraListStateEvaluatorEditor AuraListSelector { get; }
}
