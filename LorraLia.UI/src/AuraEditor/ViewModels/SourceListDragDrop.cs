/*
 * Reorders items of a DynamicData ISourceList when wrapped list items are dragged and dropped
 * beside one target item. Each instance is bound to a single target item. CanDrop accepts only a
 * Before or After drop of a different wrapped item, and only when both items are in a list of at
 * least two. Drop maps each dragged wrapper back to its element through resolveFunc and moves that
 * element next to the target with ISourceList.Move.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynamicData;
using LorraLia.Shared;
using LorraLia.UI.Core.Services;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PropertyTools;

namespace LorraLia.UI.AuraEditor.ViewModels
{
    internal sealed class SourceListDragDrop<T, TItemWrapper> : DisposableReactiveObject, IDragDropController, IDropTarget, IDragSource
        where TItemWrapper : IDragSource, ICanSetIndex
    {
        private static readonly IFluentLog Log = typeof(SourceListDragDrop<T, TItemWrapper>).PrepareLogger();
        private readonly ISourceList<T> source;
        private readonly Func<TItemWrapper, T> resolveFunc;
        /// <summary>
        /// The target element that owns this controller; every drop is placed relative to its
        /// position in source.
        /// </summary>
        private readonly T item;
        private readonly bool isDraggable;

        public bool IsDraggable => isDraggable;

        public bool CanDrop(IDragSource obj, DropPosition dropPosition, DragDropEffect actualDotEffect)
        {
            if (dropPosition != DropPosition.Before && dropPosition != DropPosition.After)
            {
                return false;
            }

            // A list of zero or one item has nothing to reorder.
            if (source.Count <= 1)
            {
                return false;
            }

            if (!(obj is TItemWrapper wrapper))
            {
                return false;
            }

            var droppingItem = resolveFunc(wrapper);
            // Reference equality, so dropping an item onto itself is refused, while a distinct but
            // equal item is still allowed.
            if (ReferenceEquals(item, droppingItem))
            {
                return false;
            }

            if (source.Items.IndexOf(droppingItem) < 0)
            {
                return false;
            }

            if (source.Items.IndexOf(item) < 0)
            {
                return false;
            }

            return true;
        }

        public void Drop(IEnumerable<IDragSource> objs, DropPosition dropPosition, DragDropEffect actualDotEffect, DragDropKeyStates dragDropKeyStates)
        {
            // Read once before the loop, so every dropped item is placed against the target's
            // original index.
            var targetIndex = source.Items.IndexOf(item);
            if (targetIndex < 0)
            {
                throw new InvalidOperationException($"[ListSortDataSource] Cannot find source item {item} of collection {source.Items.DumpToString()}");
            }

            // Objects that are not TItemWrapper and wrappers that resolve to null are skipped
            // silently; the query runs lazily as the loop advances.
            var objsToMove = objs
                .OfType<TItemWrapper>()
                .Select(resolveFunc)
                .Where(x => x != null);
            
            foreach (var droppingItem in objsToMove)
            {
                int dstIndex;
                switch (dropPosition)
                {
                    case DropPosition.Before:
                        dstIndex = targetIndex;
                        break;
                    case DropPosition.After:
                        dstIndex = targetIndex + 1;
                        break;
                    default:
                        // Positions other than Before and After, which CanDrop also refuses, throw
                        // here.
                        throw new ArgumentOutOfRangeException(nameof(dropPosition), dropPosition, "Drop position not supported");
                }

                // Example with [A,B,C,D] and target C at index 2: dropping A After gives 3, then A
                // at 0 is above the target so it becomes 2. The clamp keeps 2, and Move(0,2)
                // yields [B,C,A,D].
                var droppingItemIndex = source.Items.IndexOf(droppingItem);
                // Removing an item that sits above the target shifts the target up by one slot.
                if (droppingItemIndex >= 0 && droppingItemIndex < targetIndex)
                {
                    dstIndex--;
                }

                // Dropping After the last item can give Count, which is one past the end, so it is
                // clamped to the last slot. For example, with three items and the target at 2,
                // After gives 3, which becomes 2.
                dstIndex = Math.Min(source.Count - 1, Math.Max(0, dstIndex));
                // A dragged item that is no longer in the list throws rather than being skipped.
                if (droppingItemIndex < 0)
                {
                    throw new InvalidOperationException($"[ListSortDataSource] Cannot find source item {droppingItem} of collection {source.Items.DumpToString()}");
                }
                // Move removes the element at droppingItemIndex and inserts it at dstIndex, which
                // is why dstIndex is adjusted for the removal above.
                source.Move(droppingItemIndex, dstIndex);
            }
        }

        /// <summary>
        /// Nothing to release: this controller holds no subscriptions.
        /// </summary>
        public void Detach()
        {
        }

        /// <summary>
        /// isDraggable is stored only to be reported through IsDraggable; nothing here checks it
        /// before a drop.
        /// </summary>
        public SourceListDragDrop(
            ISourceList<T> source,
            Func<TItemWrapper, T> resolveFunc,
            T item,
            bool isDraggable)
        {
            this.source = source;
            this.resolveFunc = resolveFunc;
            this.item = item;
            this.isDraggable = isDraggable;
        }
    }
}
