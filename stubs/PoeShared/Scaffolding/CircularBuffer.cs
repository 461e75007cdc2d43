// Stand-in for the maker's PoeShared library (not served by any registry): a buffer of fixed
// capacity; pushing onto a full buffer drops its oldest item.
using System.Collections.Generic;

namespace PoeShared.Scaffolding;

public sealed class CircularBuffer<T>
{
    private readonly LinkedList<T> items = new();
    private readonly int capacity;

    public CircularBuffer(int capacity)
    {
        this.capacity = capacity;
    }

    public bool IsEmpty => items.Count == 0;

    public void PushBack(T item)
    {
        items.AddLast(item);
        if (items.Count > capacity)
        {
            items.RemoveFirst();
        }
    }

    public T PopBack()
    {
        var item = items.Last!.Value;
        items.RemoveLast();
        return item;
    }
}
