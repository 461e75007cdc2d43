/// <summary>
/// Holder that keeps two TreeNode references together as First and Second.
/// </summary>
internal sealed class NodePair {
	internal TreeNode First, Second;
}
