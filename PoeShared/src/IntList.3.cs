/*
 * Growable int list over an array that starts at 16 slots; Add returns each value's index, and
 * ToArray copies out only the filled part.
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
        if (count == items.Length)
        {
            // When full, capacity doubles (for example 16 to 32) and existing values are copied
            // over.
            int[] destinationArray = new int[count * 2];
            System.Array.Copy(items, 0, destinationArray, 0, count);
            items = destinationArray;
        }
        items[count] = value;
        return count++;
    }

    public int[] ToArray()
    {
        int[] array = new int[count];
        Array.Copy(items, 0, array, 0, count);
        return array;
    }
}
