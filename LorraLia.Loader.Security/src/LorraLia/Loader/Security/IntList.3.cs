/*
 * Keeps a growable list of ints: Add appends into an array that starts at 16 slots and doubles
 * when full, and ToArray copies out exactly Count values.
 */
using System;

namespace LorraLia.Loader.Security;

internal sealed class IntList
{
    private int[] items;

    private int count;

    public int Count => count;

    public int this[int index] => items[index];

    public IntList()
    {
        items = new int[16];
    }

    public int Add(int value)
    {
        if (count == items.Length)
        {
            int[] array = new int[count * 2];
            Array.Copy(items, 0, array, 0, count);
            items = array;
        }
        items[count] = value;
        // Returns the slot index just filled, then advances count; the first Add returns 0.
        return count++;
    }

    public int[] ToArray()
    {
        int[] array = new int[count];
        Array.Copy(items, 0, array, 0, count);
        return array;
    }
}
