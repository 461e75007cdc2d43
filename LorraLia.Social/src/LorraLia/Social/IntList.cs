/*
 * Growable list of ints: Add stores values in order and returns each one's position, the indexer
 * reads them back, and ToArray copies out only the filled part.
 */
using System;

namespace LorraLia.Social
{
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
            // When the backing array is full, capacity doubles, for example from 16 to 32.
            if (count == items.Length)
            {
                int[] array = new int[count * 2];
                System.Array.Copy(items, 0, array, 0, count);
                items = array;
            }

            items[count] = value;
            // Returns the index just written, then advances count.
            return count++;
        }

        public int[] ToArray()
        {
            int[] array = new int[count];
            System.Array.Copy(items, 0, array, 0, count);
            return array;
        }
    }
}
