/*
 * Growable list of ints that appends values, reads them by index and copies the filled part out as
 * an exact-length array.
 */
using System;

internal sealed class IntList
{

    private int[] items;

    private int count;

    public int Count
    {
        get
        {
            return this.count;
        }
    }

    public int this[int index]
    {
        get
        {
            return this.items[index];
        }
    }

    public IntList()
    {
        this.items = new int[16];
    }

    public int Add(int value)
    {
        // When the backing array is full it doubles; starting at 16, the 17th Add grows it to 32.
        if (this.count == this.items.Length)
        {
            int[] array = new int[this.count * 2];
            Array.Copy(this.items, 0, array, 0, this.count);
            this.items = array;
        }
        this.items[this.count] = value;
        // Returns the slot the value landed in, which is the count before the increment.
        int result = this.count;
        this.count++;
        return result;
    }

    public int[] ToArray()
    {
        int[] array = new int[this.count];
        Array.Copy(this.items, 0, array, 0, this.count);
        return array;
    }
}
