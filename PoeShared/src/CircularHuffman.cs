/*
 * A growable int list that doubles its storage when full and returns each added value's index,
 * plus plain node and header holders for a red-black tree of ushort keys with a sentinel node.
 */
using System;

internal sealed class IntBuffer
{
    private int[] array;
    private int count;

    public int Count => count;

    public int this[int index]
    {
        get
        {
            return array[index];
        }
    }

    public IntBuffer()
    {
        array = new int[16];
    }

    /// <summary>
    /// Returns the slot the value landed in; the 17th add copies 16 entries into a 32-slot array
    /// and returns 16.
    /// </summary>
    public int Add(int id)
    {
        if (count == array.Length)
        {
            int[] destinationArray = new int[count * 2];
            Array.Copy(array, 0, destinationArray, 0, count);
            array = destinationArray;
        }
        array[count] = id;
        return count++;
    }

    /// <summary>
    /// Copies only the first count entries, so unused capacity never leaks out.
    /// </summary>
    public int[] ToArray()
    {
        int[] array = new int[count];
        Array.Copy(this.array, 0, array, 0, count);
        return array;
    }
}

internal sealed class TreeNode
{
    internal bool IsRed;
    internal ushort Key;
    internal TreeNode Left;
    internal TreeNode Right;
}

internal sealed class TreeHeader
{
    internal TreeNode Root;
    internal TreeNode Sentinel;
}
