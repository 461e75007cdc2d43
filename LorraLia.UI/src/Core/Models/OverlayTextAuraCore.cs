/*
 * Overlay core for text. Loading copies the font family into the overlay payload, but keeps the
 * current font when the properties have none. Saving writes nothing, and ToString gives "Text
 * (Displays text in the overlay)".
 */
using System.Drawing;
using System.Reactive.Disposables;
using LorraLia.Shared;
using LorraLia.UI.Overlay.ViewModels;
using LorraLia.UI.Prism.Modularity;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Core.Models;

internal sealed class OverlayTextAuraCore : OverlayAuraCore<OverlayTextCoreProperties, ITextOverlayViewModel>
{
    protected override void VisitSave(OverlayTextCoreProperties target)
    {
    }

    protected override void VisitLoad(OverlayTextCoreProperties properties)
    {
        Payload.FontFamily = properties.FontFamily ?? Payload.FontFamily;
    }

    public override string Name => "Text";

    public override string Description => "Displays text in the overlay";

    public override string ToString()
    {
        return $"{Name} ({Description})";
    }
}
