/*
 * Growable list of ints kept in an array that starts at 16 slots; Add appends and returns the new
 * item's index, and ToArray copies out only the used part.
 */
using System;

internal sealed class IntList
{
    private int[] items;
    private int count;
    public int Count { get { return count; } }
    public int this[int index] { get { return items[index]; } }

    public IntList()
    {
        items = new int[16];
    }
    public int Add(int value)
    {
        // A full array is doubled, for example from 16 to 32 slots, and the existing items keep
        // their positions.
        if (count == items.Length)
        {
            int[] a = new int[count * 2];
            Array.Copy(items, 0, a, 0, count);
            items = a;
        }
        items[count] = value;
        return count++;
    }
    public int[] ToArray()
    {
        var a = new int[count];
        Array.Copy(items, 0, a, 0, count);
        return a;
    }
}
