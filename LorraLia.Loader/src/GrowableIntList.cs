/*
 * Keeps ints in an array that starts with sixteen slots and doubles when full, so Add is usually a
 * single store; ToArray copies out only the filled part.
 */
using System;
internal sealed class GrowableIntList {
		int[] items;
		int count;
		public int Count => count;
		public int this[int index] {
			get { return items[index]; }
		}
		public GrowableIntList() {
			items = new int[16];
		}
		public int Add(int value) {
			if (count == items.Length) {
				var newArr = new int[count * 2];
				Array.Copy(items, 0, newArr, 0, count);
				items = newArr;
			}
			items[count] = value;
			// Returns the slot the value went into, which is the count before the increment.
			return count++;
		}
		public int[] ToArray() {
			var newArr = new int[count];
			Array.Copy(items, 0, newArr, 0, count);
			return newArr;
		}
}
