/*
 * Import entry pairing an imported aura with an existing aura view model.
 */
using LorraLia.UI.AuraTree.ViewModels;

namespace LorraLia.UI.ImportExport
{
    internal sealed record ExistingAuraConflict : AuraImportItem
    {
        public AuraViewModel ExistingAura { get; init; }
    }
}
