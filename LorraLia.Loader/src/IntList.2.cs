/// <summary>
/// Growable int list that appends values into an internal array, stores only the filled prefix and
/// copies that prefix out on demand.
/// </summary>
internal sealed class IntList
{
    private int[] items;
    private int count;
    
    public int Count
    {
        get
        {
            return count;
        }
    }
        
    public int this[int index]
    {
        get
        {
            return items[index];
        }
    }
        
    public IntList()
    {
        items = new int[16];
    }
    public int Add(int value)
    {
        // When the array is full, capacity doubles (16, 32, 64…) and the existing values are
        // copied across.
        if (count == items.Length)
        {
            int[] array = new int[count * 2];
            System.Array.Copy(items, 0, array, 0, count);
            items = array;
        }
        items[count] = value;
        // Returns the index where the value was stored, then advances count.
        return count++;
    }
    public int[] ToArray()
    {
        int[] array = new int[count];
        System.Array.Copy(items, 0, array, 0, count);
        return array;
    }
}
