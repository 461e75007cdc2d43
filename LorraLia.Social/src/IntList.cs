/*
 * Append-only list of ints that starts with 16 slots and doubles its array whenever it fills,
 * copying the used prefix across.
 */
using System;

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
        // Growth happens only on a full array, so 16 becomes 32, then 64.
        if (count == items.Length)
        {
            int[] array = new int[count * 2];
            Array.Copy(items, 0, array, 0, count);
            items = array;
        }
        items[count] = value;
        // Returns the slot just written, then increments count.
        return count++;
    }

    public int[] ToArray()
    {
        int[] array = new int[count];
        Array.Copy(items, 0, array, 0, count);
        return array;
    }
}
