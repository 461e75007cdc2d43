// Stand-in for PropertyTools.Wpf (not served by any registry): the drag source and drop target
// contracts that LorraLia.UI's editor lists implement, and the enums their signatures name.
using System.Collections.Generic;

namespace PropertyTools;

public interface IDragSource
{
    bool IsDraggable { get; }

    void Detach();
}

public interface IDropTarget
{
    bool CanDrop(IDragSource node, DropPosition position, DragDropEffect effect);

    void Drop(IEnumerable<IDragSource> items, DropPosition position, DragDropEffect effect, DragDropKeyStates initialKeyStates);
}

public enum DropPosition
{
    Undefined,
    None,
    Add,
    InsertBefore,
    InsertAfter,
    Before,
    After,
    Inside
}

// The callers only pass these through; they name no value.
public enum DragDropEffect
{
}

public enum DragDropKeyStates
{
}
