/*
 * Root of the import records, where each entry carries an init-only conflict type.
 */
namespace LorraLia.UI.ImportExport
{
    internal abstract record ImportItemBase
    {
        public ImportConflictType ConflictType { get; init; }
    }
}
