// Stand-in for gong-wpf-dragdrop (not served by any registry): the default drop handler, which
// moves the dragged data into the target list, before or after the target item.
using System.Collections;
using System.ComponentModel;
using System.Windows;

namespace GongSolutions.Wpf.DragDrop;

public class DefaultDropHandler : IDropTarget
{
    public virtual void DragOver(IDropInfo dropInfo)
    {
        dropInfo.Effects = dropInfo.DragInfo?.Data != null && GetTargetList(dropInfo) != null
            ? DragDropEffects.Move
            : DragDropEffects.None;
    }

    public virtual void Drop(IDropInfo dropInfo)
    {
        var data = dropInfo.DragInfo?.Data;
        var list = GetTargetList(dropInfo);
        if (data == null || list == null)
        {
            return;
        }

        var index = dropInfo.TargetItem == null ? list.Count : list.IndexOf(dropInfo.TargetItem);
        if (index < 0)
        {
            index = list.Count;
        }
        else if (dropInfo.TargetItem != null && (dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.AfterTargetItem) || dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.TargetItemCenter)))
        {
            index++;
        }

        // A move inside the same list takes the item out first; the index shifts when it stood
        // before the insert point.
        var oldIndex = list.IndexOf(data);
        if (oldIndex >= 0)
        {
            list.RemoveAt(oldIndex);
            if (oldIndex < index)
            {
                index--;
            }
        }

        list.Insert(index, data);
    }

    private static IList GetTargetList(IDropInfo dropInfo)
    {
        // A view over a list (ICollectionView) drops into the list under it.
        var list = (dropInfo.TargetCollection as ICollectionView)?.SourceCollection as IList ?? dropInfo.TargetCollection as IList;
        return list == null || list.IsReadOnly || list.IsFixedSize ? null : list;
    }
}
