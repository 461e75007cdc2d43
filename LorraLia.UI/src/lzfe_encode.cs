/*
 * A growable int list that doubles its array when full, plus plain holders for binary tree nodes
 * and node pairs.
 */
using System;

internal sealed class IntList
{
	int[] items;
	int count;
	public IntList()
	{
		items = new int[16];
	}
	public int Count { get { return count; } }
	public int this[int index]
	{
		get { return items[index]; }
	}
	/// <summary>
	/// Returns the new item's index; when all slots are used, the array doubles (for example from
	/// 16 to 32).
	/// </summary>
	public int Add(int value)
	{
		if (count == items.Length)
		{
			int[] result = new int[count * 2];
			Array.Copy(items, 0, result, 0, count);
			items = result;
		}
		items[count] = value;
		return count++;
	}
	/// <summary>
	/// Copies only the first count values, leaving out spare capacity.
	/// </summary>
	public int[] ToArray()
	{
		int[] result = new int[count];
		Array.Copy(items, 0, result, 0, count);
		return result;
	}
}

internal sealed class TreeNode
{
	internal bool IsLeaf;
	internal ushort Symbol;
	internal TreeNode Left;
	internal TreeNode Right;
}

internal sealed class NodePair
{
	internal TreeNode First;
	internal TreeNode Second;
}
