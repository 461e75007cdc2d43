/*
 * Lets one item of a reactive source list act as a drop target, so that dragged items from the
 * same list can be reordered around it. CanDrop accepts a drop only when all of these hold: the
 * position is not Add, the list has two or more items, the drag is a TDragSource, its converted
 * item is not this target's own item, and both items are in the list. Drop then moves each
 * converted dragged item to the slot just before or after the target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynamicData;
using LorraLia.UI.Core.Services;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using LorraLia.Shared;
using PropertyTools;

namespace LorraLia.UI.AuraEditor.ViewModels
{
    internal sealed class ListReorderDropTarget<TITEM, TDragSource> : DisposableReactiveObject, IIndexAware, IDropTarget, IDragSource where TDragSource : IDragSource, ICanSetIndex 
    {
        private static readonly IFluentLog Log = typeof(ListReorderDropTarget<TITEM, TDragSource>).PrepareLogger();
        
        private readonly ISourceList<TITEM> sourceList;
        private readonly Func<TDragSource, TITEM> convert;
        /// <summary>
        /// The list element this target stands for; dropped items are placed relative to its index.
        /// </summary>
        private readonly TITEM current;
        private readonly bool isDragAllowed;

        public bool IsDraggable => isDragAllowed;

        public bool CanDrop(IDragSource drag, DropPosition position, DragDropEffect effect)
        {
            if (position == DropPosition.Add)
            {
                return false;
            }
            if (sourceList.Count <= 1)
            {
                return false;
            }

            if (!(drag is TDragSource typedSource))
            {
                return false;
            }

            var sourceItem = convert(typedSource);
            // This is a reference identity check, so dropping an item onto itself is refused.
            if (ReferenceEquals(current, sourceItem))
            {
                return false;
            }

            if (sourceList.Items.IndexOf(sourceItem) < 0)
            {
                return false;
            }

            if (sourceList.Items.IndexOf(current) < 0)
            {
                return false;
            }

            return true;
        }
        
        public void Drop(IEnumerable<IDragSource> drags, DropPosition position, DragDropEffect effect, DragDropKeyStates keyStates) 
        {
            // The target's index is read once before the loop, so moves made earlier in the same
            // drop do not update it.
            var ourIndex = sourceList.Items.IndexOf(current);
            if (ourIndex < 0)
            {
                throw new InvalidOperationException($"Current item {current} not found in items: {sourceList.Items.DumpToString()}");
            }

            foreach (var newItem in drags.OfType<TDragSource>().Select(convert).Where(x => x != null))
            {
                int newIndex;
                switch (position)
                {
                    case DropPosition.InsertBefore:
                        newIndex = ourIndex;
                        break;
                    case DropPosition.InsertAfter:
                        newIndex = ourIndex + 1;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(position), position, @"Unexpected drop position");
                }

                // The item is taken out before it is reinserted, so an item above the target
                // shifts the slot up by one. For example, with A,B,C and target C at index 2,
                // dropping A with InsertBefore gives 2, then 1, and the result is B,A,C.
                if (sourceList.Items.IndexOf(newItem) >= 0 && sourceList.Items.IndexOf(newItem) < newIndex)
                {
                    newIndex--;
                }

                // This keeps the index within 0..Count-1. For example, InsertAfter on the last of
                // three items gives 3, which is clamped to 2.
                newIndex = Math.Min(sourceList.Count - 1, Math.Max(0, newIndex));

                var itemIndex = sourceList.Items.IndexOf(newItem);
                if (itemIndex < 0)
                {
                    throw new InvalidOperationException($"Current item {newItem} not found in items: {sourceList.Items.DumpToString()}");
                }

                sourceList.Move(itemIndex, newIndex);
            }
        }

        public void Detach()
        {
        }
    }
}
