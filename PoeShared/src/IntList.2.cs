/*
 * Growable int list: Add appends and returns the slot index it filled, the indexer reads by
 * position, and ToArray copies out the first Count values.
 */
using System;

internal sealed class IntList
{
    private int[] items;
    private int count;

    public int Count
    {
        get => count;
    }

    public int this[int index]
    {
        get => items[index];
    }

    public IntList()
    {
        items = new int[16];
    }

    public int Add(int value)
    {
        if (count == items.Length)
        {
            // Doubling from the initial 16 gives capacities 32, 64, and so on.
            int[] array = new int[count * 2];
            System.Array.Copy(items, 0, array, 0, count);
            items = array;
        }

        items[count] = value;
        return count++;
    }

    public int[] ToArray()
    {
        int[] array = new int[count];
        System.Array.Copy(items, 0, array, 0, count);
        return array;
    }
}
