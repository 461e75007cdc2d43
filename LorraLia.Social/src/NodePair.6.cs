/// <summary>
/// Holds two TreeNode references as a First and Second pair.
/// </summary>
internal sealed class NodePair
{
	internal TreeNode First;

	internal TreeNode Second;
}
