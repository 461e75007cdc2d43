/*
 * Declares a drag-and-drop binding for reordering a DynamicData source list. It holds the list, a
 * converter from drag sources to list items, the item itself and a flag exposed as IsDraggable.
 */
using System;
using DynamicData;
using PoeShared.Scaffolding;
using PropertyTools;
using LorraLia.Shared;
using LorraLia.UI.Core.Services;
using PoeShared.Logging;

namespace LorraLia.UI.AuraEditor.ViewModels;

internal sealed class ReorderableListBinding<T, TDragSource> : DisposableReactiveObject, IDragDropController, IDropTarget, IDragSource where TDragSource : IDragSource, ICanSetIndex
{
    private static readonly IFluentLog Log = typeof(ReorderableListBinding<T, TDragSource>).PrepareLogger();
    
    private readonly ISourceList<T> list;
    private readonly Func<TDragSource, T> transform;
    private readonly T itemSelf;
    private readonly bool isDraggable;

    public bool IsDraggable => isDraggable;

    public void Detach()
    {
    }
}
