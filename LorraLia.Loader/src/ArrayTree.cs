using System;

internal sealed class IntList
{
    private int[] m_values = new int[16];
    private int m_count;

    /// <summary>
    ///   <para>Returns the number of values.</para>
    /// </summary>
    public int Count => m_count;

    /// <summary>
    ///   <para>Gets the value at the index.</para>
    /// </summary>
    [System.Runtime.CompilerServices.IndexerName("Item")]
    public int this[int index] => m_values[index];

    /// <summary>Construct an empty array builder.</summary>
    public IntList()
    {
        // Repeats the field initializer, so a new list always starts with capacity 16.
        m_values = new int[16];
    }

    /// <summary>
    ///   <para>Adds the specified value.</para>
    /// </summary>
    /// <returns>
    ///   <para>The index of the added value.</para>
    /// </returns>
    public int Add(int value)
    {
        if (m_count == m_values.Length)
        {
            // Doubles capacity when full, so growth from the initial 16 goes 32, 64, and so on.
            int[] numArray = new int[m_count * 2];
            Array.Copy(m_values, 0, numArray, 0, m_count);
            m_values = numArray;
        }
        m_values[m_count] = value;
        // Returns the slot index the value was written to, then advances the count, so the first
        // Add returns 0.
        return m_count++;
    }

    /// <summary>
    ///   <para>Builds an array of the size exactly required to hold the contents.</para>
    /// </summary>
    public int[] ToArray()
    {
        // Copies only the first Count values, so an empty list yields a zero-length array rather
        // than the 16-slot buffer.
        int[] numArray = new int[m_count];
        Array.Copy(m_values, 0, numArray, 0, m_count);
        return numArray;
    }
}

internal sealed class HuffmanNode
{
    internal bool IsLeaf;
    internal ushort Symbol;
    internal HuffmanNode Left;
    internal HuffmanNode Right;

    /// <summary>
    /// Maps each listed code to its fixed value; any other input, including zero or negatives,
    /// yields -1.
    /// </summary>
    internal static int LookupCode(int value)
    {
        switch (value)
        {
            case 14:
                return -14;
            case 18:
                return -6;
            case 20:
                return -29;
            case 27:
                return -27;
            case 28:
                return -25;
            case 30:
                return -26;
            case 31:
                return -28;
            case 34:
                return -2;
            default:
                return -1;
        }
    }
}

internal sealed class NodePair
{
    internal HuffmanNode Left;
    internal HuffmanNode Right;
}
