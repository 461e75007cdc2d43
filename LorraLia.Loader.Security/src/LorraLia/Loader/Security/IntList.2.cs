/*
 * A growable list of ints that starts with room for 16 and doubles its backing array whenever it
 * is full. Add returns the index where the value was stored, and ToArray copies out only the
 * filled part.
 */
using System;

namespace LorraLia.Loader.Security
{
    internal sealed class IntList
    {
        private int[] items;

        private int count;

        public int Count
        {
            get
            {
                return this.count;
            }
        }

        public int this[int index]
        {
            get
            {
                return this.items[index];
            }
        }

        public IntList()
        {
            this.items = new int[16];
        }

        public int Add(int value)
        {
            bool flag = this.count == this.items.Length;
            if (flag)
            {
                // The array doubles only when full, so 16 slots grow to 32, then to 64.
                int[] array = new int[this.count * 2];
                bool flag2 = this.count > 0;
                if (flag2)
                {
                    Array.Copy(this.items, 0, array, 0, this.count);
                }

                this.items = array;
            }

            this.items[this.count] = value;
            // Returns the old count, which is the new item's index, and then increments it.
            return this.count++;
        }

        public int[] ToArray()
        {
            int[] array = new int[this.count];
            bool flag = this.count > 0;
            if (flag)
            {
                Array.Copy(this.items, 0, array, 0, this.count);
            }

            return array;
        }
    }
}
