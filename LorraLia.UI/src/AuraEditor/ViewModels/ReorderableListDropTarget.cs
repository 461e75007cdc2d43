/*
 * Lets one item of a reorderable list act as a drop target, so that dragging another list element
 * onto it moves that element just before or after it in the shared source list. CanDrop screens
 * each candidate and Drop performs the moves, and both resolve drag sources to list items through
 * the selector delegate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynamicData;
using LorraLia.Shared;
using LorraLia.UI.Core.Services;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PropertyTools;

namespace LorraLia.UI.AuraEditor.ViewModels; 

/// <summary>
/// Holds drag\drop logic for IDragSource elements of a reorderable list, elements are resolved via custom getter
/// </summary>
internal sealed class ReorderableListDropTarget<TItem, TDragSource> : DisposableReactiveObject, gicgvthlaa, IDropTarget, IDragSource
    where TDragSource : IDragSource, ICanSetIndex
{
    private static readonly IFluentLog Log = typeof(ReorderableListDropTarget<TItem, TDragSource>).PrepareLogger();
    private readonly ISourceList<TItem> items;
    private readonly Func<TDragSource, TItem> itemSelector;
    private readonly TItem owner;
    private readonly bool isDraggable;
        
    public bool IsDraggable => isDraggable;

    public bool CanDrop(IDragSource source, DropPosition position, DragDropEffect effect)
    {
        // Inside drops are refused, so dropping can only reorder, never nest.
        if (position == DropPosition.Inside)
        {
            return false;
        }
        // A list with zero or one item has nothing to reorder.
        if (items.Count <= 1)
        {
            return false;
        }
        if (source is not TDragSource dragElement)
        {
            return false;
        }

        var element = itemSelector(dragElement);
        // Dropping an item onto its own target is refused.
        if (ReferenceEquals(owner, element))
        {
            return false;
        }

        // Both the dragged item and the owner must currently be in the list.
        if (items.Items.IndexOf(element) < 0)
        {
            return false;
        }
        if (items.Items.IndexOf(owner) < 0)
        {
            return false;
        }

        return true;
    }

    public void Drop(IEnumerable<IDragSource> sources, DropPosition position, DragDropEffect effect, DragDropKeyStates keys)
    {
        // The owner's position is read once, before any move in the loop.
        var index = items.Items.IndexOf(owner);
        if (index < 0)
        {
            throw new InvalidOperationException($"Source item {owner} is not present in collection {items.Items.DumpToString()}");
        }
        foreach (var element in sources.OfType<TDragSource>().Select(itemSelector).Where(x => x != null))
        {
            var targetIndex = position switch
            {
                DropPosition.Before => index,
                DropPosition.After => index + 1,
                _ => throw new ArgumentOutOfRangeException(nameof(position), position, $"Not supported position {position}")
            };
            // Clamps After past the end into range, e.g. the owner is last at 4 of 5 items, After
            // gives 5 and this clamps it to 4.
            targetIndex = Math.Min(items.Count - 1, Math.Max(0, targetIndex));
            var elementIndex = items.Items.IndexOf(element);
            if (elementIndex < 0)
            {
                throw new InvalidOperationException($"Element {element} is not present in collection {items.Items.DumpToString()}");
            }
            // Example: the owner is at 3, the element is at 1 and the drop is Before, so the
            // target is 2. After the removal the owner shifts to 2, and the element settles at 2
            // with the owner at 3.
            if (elementIndex < index)
            {
                // Move removes the element first, so entries before the owner land one slot earlier.
                targetIndex = position == DropPosition.Before ? index - 1 : index;
            }
            items.Move(elementIndex, targetIndex);
        }
    }

    public void Detach()
    {
            
    }
}
