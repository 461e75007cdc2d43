/// <summary>
/// Field-only types: a node with a flag, a ushort and two node references, plus a pair of nodes.
/// </summary>
internal sealed class TreeNode
{
  internal bool Marked;
  internal ushort Build;
  internal TreeNode Atom;
  internal TreeNode Zone;
}

internal sealed class NodePair
{
  internal TreeNode First;
  internal TreeNode Shift;
}
