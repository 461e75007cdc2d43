/// <summary>
/// Mutable holder for two TreeNode references, both null until assigned.
/// </summary>
internal sealed class NodePair
{
	internal TreeNode First;

	internal TreeNode Second;

	public NodePair()
	{
	}
}
