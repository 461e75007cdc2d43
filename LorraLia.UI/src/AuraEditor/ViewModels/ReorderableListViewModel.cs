/*
 * Reorders the items of a DynamicData source list by drag and drop, acting as both drop target and
 * drag source. Each incoming drag source is mapped to its list element by the selector. CanDrop
 * accepts only drops that Drop can carry out, and Drop then moves each dragged element in place,
 * next to notFoundElement, with Move on the shared list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Shared;
using LorraLia.UI.Core.Services;
using PoeShared.Logging;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PropertyTools;
using Unity;

namespace LorraLia.UI.AuraEditor.ViewModels;

internal sealed class ReorderableListViewModel<T, TDragSource> : DisposableReactiveObject,
    ISourceListDragDropHelper,
    IDropTarget,
    IDragSource
    where TDragSource : IDragSource, ICanSetIndex
{
    private static readonly IFluentLog Log = typeof(ReorderableListViewModel<T, TDragSource>).PrepareLogger();
    private readonly ISourceList<T> sourceList;
    private readonly Func<TDragSource, T> selector;
    /// <summary>
    /// Compared by reference in CanDrop and by IndexOf elsewhere; drops are placed relative to its
    /// position in the list.
    /// </summary>
    private readonly T notFoundElement;
    private readonly bool draggable;

    public ReorderableListViewModel(
        ISourceList<T> sourceList,
        Func<TDragSource, T> selector,
        T notFoundElement,
        bool draggable)
    {
        this.sourceList = sourceList;
        this.selector = selector;
        this.notFoundElement = notFoundElement;
        this.draggable = draggable;
    }

    public bool IsDraggable => draggable;

    /// <summary>
    /// A drop is accepted only if all of these hold: the position is Before or After, the list has
    /// at least two items, the source is a TDragSource, and its element is in the list and is not
    /// notFoundElement itself.
    /// </summary>
    public bool CanDrop(IDragSource dragSource, DropPosition dropPosition, DragDropEffect dragDropEffect)
    {
        if (dropPosition != DropPosition.Before && dropPosition != DropPosition.After)
        {
            return false;
        }

        if (sourceList.Count <= 1)
        {
            return false;
        }

        if (dragSource is not TDragSource typedSource)
        {
            return false;
        }

        var draggedElement = selector(typedSource);
        if (ReferenceEquals(notFoundElement, draggedElement))
        {
            return false;
        }

        if (sourceList.Items.IndexOf(draggedElement) < 0)
        {
            return false;
        }

        if (sourceList.Items.IndexOf(notFoundElement) < 0)
        {
            return false;
        }

        return true;
    }

    public void Drop(IEnumerable<IDragSource> dragSources,
        DropPosition dropPosition,
        DragDropEffect dragDropEffect,
        DragDropKeyStates keyStates)
    {
        // Looked up once, before any element is moved.
        var notFoundElementIndex = sourceList.Items.IndexOf(notFoundElement);
        if (notFoundElementIndex < 0)
        {
            throw new InvalidOperationException($"Cannot find {notFoundElement} in {sourceList.Items.DumpToString()}");
        }

        // Sources of another type, and elements the selector maps to null, are skipped.
        var validDraggedSources = dragSources.OfType<TDragSource>().Select(selector).Where(x => x != null);
        foreach (var dragSource in validDraggedSources)
        {
            int wantedElementIndex = dropPosition switch
            {
                DropPosition.Before => notFoundElementIndex,
                DropPosition.After => notFoundElementIndex + 1,
                _ => throw new ArgumentOutOfRangeException(
                    paramName: nameof(dropPosition),
                    actualValue: dropPosition,
                    message: "Invalid drop position")
            };
            // Removing an entry that sits above the target shifts the target up by one.
            if (sourceList.Items.IndexOf(dragSource) < notFoundElementIndex)
            {
                wantedElementIndex--;
            }
            // Clamping keeps the index valid for Move. For example, in [A,B,C,D] with
            // notFoundElement C at 2, dropping A After gives 3, minus 1 because A sits above, so
            // 2; Move(0,2) yields [B,C,A,D].
            wantedElementIndex = Math.Min(sourceList.Count - 1, Math.Max(0, wantedElementIndex));

            var elementIndex = sourceList.Items.IndexOf(dragSource);
            if (elementIndex < 0)
            {
                throw new InvalidOperationException($"Cannot find {dragSource} in {sourceList.Items.DumpToString()}");
            }

            sourceList.Move(elementIndex, wantedElementIndex);
        }
    }

    public void Detach()
    {
    }
}
