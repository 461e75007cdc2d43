/*
 * Lets each item of a source list act as both drag source and drop target, so the list can be
 * reordered by dragging one item onto another. CanDrop rejects drops that could not move anything,
 * and Drop works out a target index relative to this item and moves each dropped item with the
 * list's Move.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynamicData;
using LorraLia.Shared;
using LorraLia.UI.Core.Services;
using PropertyTools;
using PoeShared.Logging;
using PoeShared.Scaffolding;

namespace LorraLia.UI.AuraEditor.ViewModels
{
    internal sealed class DragReorderViewModel<TListObject, TDragSource> : DisposableReactiveObject, IReorderHandler, IDropTarget, IDragSource
    where TDragSource : IDragSource, ICanSetIndex
    {
        /// <summary>
        /// The list holding this item, which Drop reorders in place.
        /// </summary>
        private readonly ISourceList<TListObject> list;
        private readonly Func<TDragSource, TListObject> getNodeByDragSource;
        /// <summary>
        /// The item this view model stands for; drops are placed before or after it.
        /// </summary>
        private readonly TListObject node;
        private readonly bool isDraggable;

        private static readonly IFluentLog Log = typeof(DragReorderViewModel<TListObject, TDragSource>).PrepareLogger();

        public bool IsDraggable => isDraggable;

        /// <summary>
        /// Accepts only a Before or After drop of a different item of the expected drag source
        /// type, when the list has at least two items and both the dropped item and this item are
        /// found in it.
        /// </summary>
        public bool CanDrop(IDragSource source, DropPosition position, DragDropEffect effect)
        {
            if (position == DropPosition.None)
            {
                return false;
            }

            if (list.Count <= 1)
            {
                return false;
            }

            if (!(source is TDragSource dragSource))
            {
                return false;
            }

            var sourceNode = getNodeByDragSource(dragSource);
            if (Equals(node, sourceNode))
            {
                return false;
            }

            var sourceIndex = list.Items.IndexOf(sourceNode);
            if (sourceIndex < 0)
            {
                return false;
            }

            var currentIndex = list.Items.IndexOf(node);
            return currentIndex >= 0;
        }

        public void Drop(IEnumerable<IDragSource> sources, DropPosition position, DragDropEffect effect, DragDropKeyStates keys)
        {
            var currentIndex = list.Items.IndexOf(node);
            if (currentIndex < 0)
            {
                throw new InvalidOperationException($"Failed to lookup node: {node}, list: {list.Items.DumpToString()}");
            }

            // Sources of another type, or that map to null, are skipped.
            foreach (var sourceNode in sources.OfType<TDragSource>().Select(getNodeByDragSource).Where(x => x != null))
            {
                int newIndex;
                if (position == DropPosition.Before)
                {
                    newIndex = currentIndex;
                }
                else if (position == DropPosition.After)
                {
                    newIndex = currentIndex + 1;
                }
                else
                {
                    throw new ArgumentOutOfRangeException(nameof(position), position, @"Direction is expected to be either Before or After");
                }
                // Taking the moved item out first shifts later items down by one, so a target past
                // its old slot is reduced. Example: list A,B,C,D with this item C at 2 and A
                // dropped After, 3 becomes 2 and Move(0,2) gives B,C,A,D.
                if (list.Items.IndexOf(sourceNode) < newIndex)
                {
                    newIndex--;
                }
                // Keeps the index within 0 and the last valid position.
                newIndex = Math.Min(list.Count - 1, Math.Max(0, newIndex));

                var oldIndex = list.Items.IndexOf(sourceNode);
                if (oldIndex < 0)
                {
                    throw new InvalidOperationException($"Failed to lookup node: {sourceNode}, list: {list.Items.DumpToString()}");
                }
                list.Move(oldIndex, newIndex);
            }
        }

        public void Detach()
        {
        }
    }
}
