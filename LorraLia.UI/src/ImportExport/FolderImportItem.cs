/*
 * Base for import entries that carry the imported folder's properties.
 */
using LorraLia.Shared;

namespace LorraLia.UI.ImportExport
{
    internal abstract record FolderImportItem : ImportItemBase
    {
        public AuraFolderProperties Folder { get; init; }
    }
}
