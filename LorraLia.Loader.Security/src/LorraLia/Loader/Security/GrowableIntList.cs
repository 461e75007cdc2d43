/*
 * Append-only integer list whose backing array starts at sixteen slots and doubles whenever it
 * fills.
 */
namespace LorraLia.Loader.Security
{
    internal sealed class GrowableIntList
    {
        private int[] items;
        private int count;

        public int Count
        {
            get { return count; }
        }

        public int this[int index]
        {
            // Reads the backing array directly, so indexes between Count and capacity return zero
            // instead of throwing.
            get { return items[index]; }
        }

        public GrowableIntList()
        {
            items = new int[16];
        }

        public int Add(int value)
        {
            if (count == items.Length)
            {
                // Count equals capacity here and is at least sixteen, so 16 becomes 32, then 64.
                int[] grown = new int[count * 2];
                System.Array.Copy(items, 0, grown, 0, count);
                items = grown;
            }

            items[count] = value;
            // Returns the slot just written, then advances the count.
            return count++;
        }

        public int[] ToArray()
        {
            var result = new int[count];
            System.Array.Copy(items, 0, result, 0, count);
            return result;
        }
    }
}
