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
                // Indexes from Count up to the capacity return stale or zero values instead of
                // throwing.
                return this.items[index];
            }
        }
        public IntList()
        {
            int[] array = new int[16];
            this.items = array;
        }
        public int Add(int value)
        {
            int currentCount = this.count;
            int[] array = this.items;
            // Growth only happens when the array is full, and each growth doubles the capacity: 16
            // becomes 32, then 64. The starting capacity of 16 keeps the doubled size from ever
            // being zero.
            if (currentCount == array.Length)
            {
                int num = this.count * 2;
                int[] array2 = new int[num];
                Array.Copy(array, 0, array2, 0, this.count);
                this.items = array2;
                array = array2;
            }
            // Adding a value returns the index it was stored at, which is the count from before
            // the add.
            array[this.count] = value;
            int result = this.count;
            this.count++;
            return result;
        }
        public int[] ToArray()
        {
            // The copy has exactly Count elements and is independent of the backing array.
            int[] array = new int[this.count];
            Array.Copy(this.items, 0, array, 0, this.count);
            return array;
        }
    }
}
