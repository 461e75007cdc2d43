using System;

/// <summary>
/// A compact growable array of ints.
/// </summary>
internal sealed class IntList
{ 
    // The backing store.
    private int[] array;

    // Number of elements in the array.
    private int length;

    // Query the length.
    public int Count => length;

    // Indexed accessor.
    public int this[int index] => array[index];

    // Create an empty list.
    public IntList()
    {
        array = new int[16];
    }

    // Add an element to the end of the list.
    public int Add(int val)
    {
        if (length == array.Length)
        {
            // Doubling keeps appends amortized constant time: from 16 the capacity goes 32, 64,
            // 128. It relies on a nonzero starting capacity.
            var arg = new int[length*2];
            Array.Copy(array, 0, arg, 0, length);
            array = arg;
        }

        array[length] = val;
        // The returned value is the index the new element was stored at, taken before the count is
        // incremented.
        return length++;
    }

    // Copy the used part of the buffer.
    public int[] ToArray()
    {
        // The result is sized to the count, not the capacity, so unused slack is dropped.
        var compacted = new int[length];
        Array.Copy(array, 0, compacted, 0, length);
        return compacted;
    }

    // Map a code to its fixed value.
    internal static int SelectValue(int value)
    {
        switch (value)
        {
            case 98:
                return -55;
            case 107:
                return -30;
            case 110:
                return -27;
            case 112:
                return -32;
            case 113:
                return -9;
            case 114:
                return -26;
            // Any code not listed yields -1.
            default:
                return -1;
        }
    }
}
