/*
 * Folder tree node: a directory tree item that also exposes its IAuraFolderModel.
 */
using PoeShared.UI;
using PoeShared.Native;
using LorraLia.Shared;
using PoeShared.Scaffolding;

namespace LorraLia.UI.AuraTree.ViewModels
{
    internal interface IAuraTreeFolderNode : IDirectoryTreeViewItemViewModel, IAuraTreeItemMarker
    {
        IAuraFolderModel Folder { get; }
    }
}
