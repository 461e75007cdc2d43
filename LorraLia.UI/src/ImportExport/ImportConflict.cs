/*
 * Records that describe a clash found during import. The base record holds the conflict kind. One
 * branch carries the imported aura and the other the imported folder. Each sealed leaf adds the
 * existing aura or folder it collides with, giving four pairings.
 */
using LorraLia.Shared;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Models;

namespace LorraLia.UI.ImportExport
{
    internal abstract record ImportConflict
    {
        public ImportConflictType ConflictType { get; init; }
    }

    internal abstract record AuraImportConflict : ImportConflict
    {
        public OverlayAuraProperties Aura { get; init; }
    }

    internal abstract record FolderImportConflict : ImportConflict
    {
        public AuraFolderProperties Folder { get; init; }
    }

    internal sealed record ExistingAuraConflict : AuraImportConflict
    {
        public IAuraTreeAura ExistingAura { get; init; }
    }

    /// <summary>
    /// Although it is an aura conflict, this pairs the imported aura with an existing folder.
    /// </summary>
    internal sealed record ExistingFolderConflict : AuraImportConflict
    {
        public IAuraFolderModel ExistingFolder { get; init; }
    }

    internal sealed record FolderExistingAuraConflict : FolderImportConflict
    {
        public IAuraTreeAura ExistingAura { get; init; }
    }

    /// <summary>
    /// Pairs an imported folder with an existing folder.
    /// </summary>
    internal sealed record FolderExistingFolderConflict : FolderImportConflict
    {
        public IAuraFolderModel ExistingFolder { get; init; }
    }
}
