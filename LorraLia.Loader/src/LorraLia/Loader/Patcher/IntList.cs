/*
 * A growable list of ints: Add appends into a backing array that starts at 16 slots and doubles
 * when full, and ToArray copies out only the filled slots.
 */
using System;
using System.Diagnostics;

namespace LorraLia.Loader.Patcher
{
    internal sealed class IntList
    {
        private int[] items;

        private int count;

        public int Count
        {
            [DebuggerHidden]
            get { return count; }
        }

        public int this[int index]
        {
            [DebuggerHidden]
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
                // Doubling from 16 gives capacities 16, 32, 64 and so on, and the copy keeps the
                // first count values.
                var array = new int[count*2];
                Array.Copy(items, 0, array, 0, count);
                items = array;
            }
            items[count] = value;
            // Returns the index the value was stored at, then advances count.
            return count++;
        }

        public int[] ToArray()
        {
            var array = new int[count];
            Array.Copy(items, 0, array, 0, count);
            return array;
        }
    }
}
