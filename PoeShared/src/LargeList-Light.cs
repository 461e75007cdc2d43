// ReSharper disable once CheckNamespace

internal sealed class IntList {
		const int InitialCapacity = 16;
		/// <summary>
		/// Backing store; slots from count upward hold no items, and the array is replaced when
		/// full.
		/// </summary>
		int[] items = new int[InitialCapacity];
		int count;


		public int Count { get { return count; } }
		public int this[int index] { get { return items[index]; } }


		public int Add(int value) {
			// When full, capacity doubles (16 to 32 to 64), copying existing items in order.
			if (count == items.Length) {
				int[] newItems = new int[count * 2];
				System.Array.Copy(items, 0, newItems, 0, count);
				items = newItems;
			}
			items[count] = value;
			// Returns the slot just filled before advancing count, so the first Add returns 0.
			return count++;
		}


		public int[] ToArray() {
			// Sized to count, so the copy omits spare capacity.
			int[] result = new int[count];
			System.Array.Copy(items, 0, result, 0, count);
			return result;
		}
	}
// -----------------------------------------------------------------------------------

internal sealed class ListNode {
	internal bool Flag;
	internal ushort Value;
	internal ListNode Left;
	internal ListNode Right;
}
// -----------------------------------------------------------------------------------

internal sealed class ListNodePair {

	internal ListNode First, Second;
}
