/*
 * Growable list of ints that starts with room for 16. Add doubles the backing array when it is
 * full, so adding the 17th value grows it to 32.
 */
using System;

internal sealed class IntList
{
    private int[] items;
    private int count;

    public int Count
    {
        get { return count; }
    }

    public int this[int index]
    {
        get { return items[index]; }
    }

    public IntList() { items = new int[16]; }

    public int Add(int value)
    {
        if (count == items.Length) {
            int[] newInts = new int[count * 2];
            Array.Copy(items, 0, newInts, 0, count);
            items = newInts;
        }
        items[count] = value;
        // Returns the slot just written before bumping count, so the first Add returns 0.
        return count++;
    }

    public int[] ToArray()
    {
        int[] newInts = new int[count];
        Array.Copy(items, 0, newInts, 0, count);
        return newInts;
    }
}
