/*
 * View-model contract holding one settable folder; disposable.
 */
using PoeShared.Scaffolding;
using LorraLia.Shared;

namespace LorraLia.UI.FolderEditor
{
    internal interface IFolderEditorViewModel : IDisposableReactiveObject
    {
        IAuraFolderModel Folder { get; set; }
    }
}
