/*
 * Reorders items of a DynamicData source list when editor containers are dropped. CanDrop accepts
 * any container of the expected type except the controller itself. For each dropped container that
 * is not a controller, Drop gets the list and the item through the two extractors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using DynamicData;
using LorraLia.Shared;
using LorraLia.UI.Core.Services;
using PoeShared.Scaffolding;
using PropertyTools;

namespace LorraLia.UI.AuraEditor.ViewModels;

internal sealed class IndexBasedDragDropController<T, TContainer> : DisposableReactiveObject, IDragDropController
    where TContainer : IDragSource, ICanSetIndex
{
    private readonly bool isDraggable;

    private Func<TContainer, ISourceList<T>> CollectionExtractor { get; }

    private Func<TContainer, T> ItemExtractor { get; }

    public bool IsDraggable => this.isDraggable;

    public bool CanDrop(IDragSource node, DropPosition dropPosition, DragDropEffect effect)
    {
        if (node is not TContainer container || ReferenceEquals(container, this))
        {
            return false;
        }

        return true;
    }

    public void Drop(IEnumerable<IDragSource> items, DropPosition dropPosition, DragDropEffect effect, DragDropKeyStates initialKeyStates)
    {
        foreach (TContainer container in items.OfType<TContainer>().Where(x => x is not IDragDropController))
        {
            var collection = this.CollectionExtractor(container);
            // The removal happens first, so Index counts positions in the shortened list: in a
            // four-item list, moving the first item with Index 2 leaves three items and places it
            // third.
            collection.Remove(this.ItemExtractor(container));
            collection.Insert(container.Index, this.ItemExtractor(container));
        }
    }

    public void Detach()
    {
    }
}
