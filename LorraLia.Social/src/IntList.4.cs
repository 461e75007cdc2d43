/*
 * Append-only growable list of ints. Add stores values in an array that doubles when full, and
 * ToArray copies out exactly Count items.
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


    public IntList()
    {
        items = new int[16];
    }

    public int Add(int value)
    {
        if (count == items.Length)
        {
            // Capacity grows from 16 to 32, then 64.
            int[] s = new int[count * 2];
            Array.Copy(items, 0, s, 0, count);
            items = s;
        }

        items[count] = value;
        // Returns the new item's index, then increments count.
        return count++;
    }

    public int[] ToArray()
    {
        int[] s = new int[count];
        Array.Copy(items, 0, s, 0, count);
        return s;
    }
}
