/*
 * Holds the overlay aura properties shown in a preview.
 */
using LorraLia.Shared;
using LorraLia.UI.Core.Models;
using PoeShared.Scaffolding;
using PropertyTools;

namespace LorraLia.UI.Sharing.ViewModels;

internal interface IAuraPreviewViewModel : IDisposableReactiveObject
{
    OverlayAuraProperties[] Content { get; set; }
}
