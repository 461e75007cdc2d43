using System;

internal sealed class IntList
{
    private int[] arr;
    private int top;
    public int Count
    {
        get { return top; }
    }

    [System.Runtime.CompilerServices.IndexerName("ArrayItem")]
    public int this[int index]
    {
        get { return arr[index]; }
    }

    public IntList()
    {
        arr = new int[16];
    }

    public int Add(int v)
    {
        // When the backing array is full, capacity doubles (16 becomes 32) and the first top
        // values are copied over; it starts at 16, so the doubled size is never zero.
        if (top == arr.Length)
        {
            int[] tmp = new int[top * 2];
            Array.Copy(arr, 0, tmp, 0, top);
            arr = tmp;
        }

        arr[top] = v;
        // Returns the index where the value was stored, then advances the count.
        return top++;
    }

    public int[] ToArray()
    {
        // Copies only the used slots, so the result's length equals Count.
        int[] tmp = new int[top];
        Array.Copy(arr, 0, tmp, 0, top);
        return tmp;
    }
}

internal sealed class BinaryNode
{
    internal bool IsEnd;
    internal ushort Symbol;
    internal BinaryNode Left;
    internal BinaryNode Right;
}

internal sealed class NodePair
{
    internal BinaryNode First;
    internal BinaryNode Second;
}
