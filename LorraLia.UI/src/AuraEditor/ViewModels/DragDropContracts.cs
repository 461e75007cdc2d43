// The product's own code (no file of the first commit holds it): the contracts the item editors and
// their drag-and-drop controllers share. The files name the controller contract three ways
// (IDragDropController, DragDropController, IDragDropControllerViewModel); the aliases point them
// at the one interface.
global using DragDropController = LorraLia.UI.AuraEditor.ViewModels.IDragDropController;
global using IDragDropControllerViewModel = LorraLia.UI.AuraEditor.ViewModels.IDragDropController;
using PropertyTools;

namespace LorraLia.UI.AuraEditor.ViewModels;

/// <summary>
/// Something that keeps its position in the list that holds it.
/// </summary>
internal interface ICanSetIndex
{
    int Index { get; set; }
}

/// <summary>
/// Handles dragging an item editor and dropping editors onto it.
/// </summary>
internal interface IDragDropController : IDragSource, IDropTarget
{
}
