/*
 * Growable int list: Add appends into a backing array and returns the new item's index, and
 * ToArray copies out exactly Count items.
 */
using System;
using System.Runtime.CompilerServices;

namespace LorraLia.Loader.Security
{
	internal sealed class IntList
	{
		private int[] items;
		private int count;
		public int Count => count;
		[IndexerName("Item")]
		public int this[int index] => items[index];
		public IntList()
		{
			items = new int[16];
		}
		public int Add(int value)
		{
			if (count == items.Length)
			{
				// When the array is full its capacity doubles, so 16 grows to 32, then 64.
				int[] destinationArray = new int[count * 2];
				Array.Copy(items, 0, destinationArray, 0, count);
				items = destinationArray;
			}
			items[count] = value;
			return count++;
		}
		public int[] ToArray()
		{
			int[] array = new int[count];
			Array.Copy(items, 0, array, 0, count);
			return array;
		}
	}
}
