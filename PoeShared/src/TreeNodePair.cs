/// <summary>
/// Plain holder grouping two TreeNode references, with no behavior of its own.
/// </summary>
internal sealed class TreeNodePair
{
	internal TreeNode First;

	internal TreeNode Second;
}
