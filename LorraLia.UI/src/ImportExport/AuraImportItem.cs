/*
 * Base for import entries that carry the imported aura's properties.
 */
using LorraLia.UI.Core.Models;

namespace LorraLia.UI.ImportExport
{
    internal abstract record AuraImportItem : ImportItemBase
    {
        public OverlayAuraProperties Aura { get; init; }
    }
}
