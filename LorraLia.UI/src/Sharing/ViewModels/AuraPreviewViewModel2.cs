using PoeShared.Scaffolding;

namespace LorraLia.UI.Sharing.ViewModels;

/// <summary>
/// The preview of the auras an import or export dialog holds (AuraPreviewViewModel).
/// </summary>
internal interface AuraPreviewViewModel2 : IDisposableReactiveObject
{
}
