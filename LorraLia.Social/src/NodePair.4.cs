/// <summary>
/// Holds two TreeNode references, First and Second, as plain fields with no logic.
/// </summary>
internal sealed class NodePair{internal TreeNode First;internal TreeNode Second;}
