/*
 * Adapts a source list of TSource items for drag-and-drop, holding a function that turns a dragged
 * TItem back into a TSource. TItem must be both a drag source and index-settable. Whether dragging
 * is allowed is fixed in a readonly field and reported through IsDraggable.
 */
using System;
using System.Reactive.Disposables;
using DynamicData;
using LorraLia.Shared;
using LorraLia.UI.Core.Services;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PropertyTools;

namespace LorraLia.UI.AuraEditor.ViewModels
{
    internal sealed class ListDragDropAdapter<TSource, TItem> : DisposableReactiveObject, DragDropController, IDropTarget, IDragSource where TItem : IDragSource, ICanSetIndex
    {
        private readonly ISourceList<TSource> source;
        private readonly Func<TItem, TSource> wrapper;
        private readonly TSource element;
        private readonly bool isDraggable;

        private static readonly IFluentLog Log = typeof(ListDragDropAdapter<TSource, TItem>).PrepareLogger();

        public bool IsDraggable => isDraggable;

        public void Detach()
        {
        }
    }
}
