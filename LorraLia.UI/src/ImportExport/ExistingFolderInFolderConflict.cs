/*
 * Pairs imported folder properties with an existing folder model.
 */
using LorraLia.Shared;

namespace LorraLia.UI.ImportExport
{
    internal sealed record ExistingFolderInFolderConflict : FolderImportItem
    {
        public IAuraFolderModel ExistingFolder { get; init; }
    }
}
