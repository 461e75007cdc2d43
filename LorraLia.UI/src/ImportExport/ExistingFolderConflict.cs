/*
 * Import entry pairing an imported aura with an existing folder model.
 */
using LorraLia.Shared;
using LorraLia.UI.Core.Models;

namespace LorraLia.UI.ImportExport
{
    internal sealed record ExistingFolderConflict : AuraImportItem
    {
        public IAuraFolderModel ExistingFolder { get; init; }
    }
}
