/// <summary>
/// Holds two TreeNode references, a head and a tail, with no behavior.
/// </summary>
internal sealed class NodePair
{
	internal TreeNode Head;

	internal TreeNode Tail;
}
