/*
 * Import entry pairing imported folder properties with an existing aura view model.
 */
using LorraLia.Shared;
using LorraLia.UI.AuraTree.ViewModels;

namespace LorraLia.UI.ImportExport
{
    internal sealed record ExistingAuraInFolderConflict : FolderImportItem
    {
        public AuraViewModel ExistingAura { get; init; }
    }
}
