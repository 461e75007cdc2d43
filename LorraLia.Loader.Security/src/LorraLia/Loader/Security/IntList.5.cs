/*
 * Growable list of ints that starts with room for 16 and doubles its backing array when full; Add
 * returns the index where the value landed.
 */
namespace LorraLia.Loader.Security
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
			if (count == items.Length)
			{
				int[] array = new int[count * 2];
				global::System.Array.Copy(items, 0, array, 0, count);
				items = array;
			}
			items[count] = value;
			// Returns the index before incrementing, so the first Add yields 0.
			return count++;
		}
		public int[] ToArray()
		{
			int[] array = new int[count];
			global::System.Array.Copy(items, 0, array, 0, count);
			return array;
		}
	}
}
