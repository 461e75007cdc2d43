/*
 * Growable int list whose array starts at 16 slots and doubles when full; Add returns each value's
 * index, and ToArray copies out only the filled values.
 */
using System;

internal sealed class IntList
{
    private int[] items = null;
    private int count = 0;

    public int Count { get { return this.count; } }

    public int this[int index]
    {
        get { return this.items[index]; }
    }

    public IntList()
    {
        this.items = new int[16];
    }

    public int Add(int value)
    {
        if (this.count == this.items.Length)
        {
            // Doubling example: the 17th Add finds 16 of 16 slots used and grows to 32.
            int[] x = new int[(this.count * 2)];
            Array.Copy(this.items, x, this.count);
            this.items = x;
        }
        this.items[this.count] = value;
        return this.count++;
    }

    public int[] ToArray()
    {
        int[] x = new int[this.count];
        Array.Copy(this.items, x, this.count);
        return x;
    }
}
