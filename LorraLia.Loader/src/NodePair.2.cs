/// <summary>
/// A plain mutable holder that keeps two TreeNode references together.
/// </summary>
internal sealed class NodePair {
		internal TreeNode First;
		internal TreeNode Second;
}
