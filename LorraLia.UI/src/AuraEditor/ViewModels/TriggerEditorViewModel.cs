using LorraLia.Shared;
using PoeShared.Scaffolding;

namespace LorraLia.UI.AuraEditor.ViewModels;

/// <summary>
/// Stands in for a trigger whose type is not registered: it keeps the settings it was given,
/// so that they are saved back unchanged, and is never active.
/// </summary>
internal sealed class TriggerEditorViewModel : DisposableReactiveObject, IAuraTrigger
{
    public string Id => Properties?.Id;

    public IAuraProperties Properties { get; set; }

    public string TriggerName => Properties == null ? null : $"Trigger {Properties.GetType().Name} is not available";

    public bool IsActive => false;
}
