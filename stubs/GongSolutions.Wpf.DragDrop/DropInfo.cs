// Stand-in for gong-wpf-dragdrop (not served by any registry): what a drop handler is told about
// the dragged item and the place it is dropped on.
using System;
using System.Collections;
using System.Windows;

namespace GongSolutions.Wpf.DragDrop;

public interface IDragInfo
{
    object SourceItem { get; }

    object Data { get; }
}

public interface IDropInfo
{
    IDragInfo DragInfo { get; }

    object TargetItem { get; }

    IEnumerable TargetCollection { get; }

    RelativeInsertPosition InsertPosition { get; }

    DragDropEffects Effects { get; set; }
}

// Where the pointer is relative to the target item; no flag set means before it.
[Flags]
public enum RelativeInsertPosition
{
    AfterTargetItem = 1,
    TargetItemCenter = 2
}

public interface IDropTarget
{
    void DragOver(IDropInfo dropInfo);

    void Drop(IDropInfo dropInfo);
}
