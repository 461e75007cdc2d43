using LorraLia.Shared.Model;
using LorraLia.Shared;
using PoeShared.Scaffolding;

namespace LorraLia.UI.AuraEditor.ViewModels;

/// <summary>
/// Stands in for a core whose type is not registered: it keeps the settings it was given, so
/// that they are saved back unchanged.
/// </summary>
internal sealed class AuraCoreEditorViewModel : DisposableReactiveObject, IAuraCore
{
    public string Id => Properties?.Id;

    public string Name => Properties == null ? null : $"Core {Properties.GetType().Name} is not available";

    public IAuraProperties Properties { get; set; }
}
