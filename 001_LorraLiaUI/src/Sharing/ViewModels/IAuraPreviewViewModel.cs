using LorraLia.Shared;
using LorraLia.UI.Core.Models;
using PoeShared.Scaffolding;
using PropertyTools;
using AuraEditorNames = LorraLia.Resources.UI.Windows.AuraEditorNames;
using EditorNames = LorraLia.DefaultAuras.Auras.AuraEditorPropertyNames;

namespace LorraLia.UI.Sharing.ViewModels;

internal interface IAuraPreviewViewModel : IDisposableReactiveObject
{
    /// <summary>
    /// The whole array is replaced to change what the preview shows.
    /// </summary>
    OverlayAuraProperties[] Content { get; set; }
}
