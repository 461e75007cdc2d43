/// <summary>
/// Holds two tree node references, one left and one right.
/// </summary>
internal sealed class NodePair
{
	internal TreeNode Left;

	internal TreeNode Right;
}
