/*
 * A growable int list that doubles its backing array when full, plus plain holder classes for
 * binary tree nodes and node pairs.
 */
using System;

internal sealed class IntList {
	private int[] items;

	private int count;

	public int Count {
		get {
			return count;
		}
	}

	public int this[int index] {
		get {
			return items[index];
		}
	}

	public IntList() {
		items = new int[16];
	}

	public int Add(int value) {
		if (count == items.Length) {
			int[] array = new int[count * 2];
			System.Array.Copy(items, 0, array, 0, count);
			items = array;
		}
		items[count] = value;
		// Returns the slot index the value went into; starting at 16, the seventeenth add doubles
		// the capacity to 32.
		return count++;
	}

	public int[] ToArray() {
		int[] array = new int[count];
		System.Array.Copy(items, 0, array, 0, count);
		return array;
	}
}
internal sealed class TreeNode {
	internal bool IsLeaf;

	internal ushort Symbol;

	internal TreeNode Left;

	internal TreeNode Right;
}
internal sealed class NodePair {
	internal TreeNode First;

	internal TreeNode Second;
}
