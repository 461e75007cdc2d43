/// <summary>
/// Holds two TreeNode references together as one first and second pair.
/// </summary>
internal sealed class NodePair
{
	internal TreeNode First;

	internal TreeNode Second;
}
