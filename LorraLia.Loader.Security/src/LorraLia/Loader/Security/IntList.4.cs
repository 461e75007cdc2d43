/*
 * Growable list of ints: Add appends into a backing array that doubles when full, and ToArray
 * copies out just Count items.
 */
namespace LorraLia.Loader.Security
{
    // Expandable int array
    internal sealed class IntList
    {
        public int Count { get { return count; } }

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
                // Doubling from the starting 16 slots gives 32, then 64.
                int[] array = new int[count * 2];
                System.Array.Copy(items, 0, array, 0, count);
                items = array;
            }
            items[count] = value;
            // Returns the slot the value took, such as 0 for the first add, and then bumps the
            // count.
            return count++;
        }

        public int[] ToArray()
        {
            int[] array = new int[count];
            System.Array.Copy(items, 0, array, 0, count);
            return array;
        }

        private int[] items;
        private int count;
    }
}
