/*
 * Appends ints to an array that starts at sixteen slots and doubles when full.
 */
#pragma warning disable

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
        if (count == items.Length)
        {
            // The seventeenth Add copies sixteen items into a 32-slot array.
            int[] a = new int[count * 2];
            System.Array.Copy(items, 0, a, 0, count);
            items = a;
        }
        items[count] = value;
        // Returns the index the value was stored at.
        return count++;
    }
    public int[] ToArray()
    {
        int[] a = new int[count];
        System.Array.Copy(items, 0, a, 0, count);
        return a;
    }
}
