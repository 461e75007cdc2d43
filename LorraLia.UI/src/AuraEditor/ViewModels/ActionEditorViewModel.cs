using LorraLia.Shared;
using PoeShared.Scaffolding;

namespace LorraLia.UI.AuraEditor.ViewModels;

/// <summary>
/// Stands in for an action whose type is not registered: it keeps the settings it was given,
/// so that they are saved back unchanged, and runs nothing.
/// </summary>
internal sealed class ActionEditorViewModel : DisposableReactiveObject, IAuraAction
{
    public string Id => Properties?.Id;

    public IAuraProperties Properties { get; set; }

    public string ActionName => Properties == null ? null : $"Action {Properties.GetType().Name} is not available";

    public void Execute()
    {
    }
}
