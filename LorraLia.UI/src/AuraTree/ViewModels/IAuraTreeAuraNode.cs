/*
 * Tree node carrying one aura, exposed read-only through Value.
 */
using PoeShared.UI;

namespace LorraLia.UI.AuraTree.ViewModels
{
    internal interface IAuraTreeAuraNode: IAuraTreeItemMarker
    {
        IAuraTreeAura Value { get; }
    }
}
