/// <summary>
/// Binary tree node carrying a flag, a 16-bit code and two child links.
/// </summary>
internal sealed class TreeNode
{

    internal bool Flag;

    internal ushort Code;

    internal TreeNode Left;

    internal TreeNode Right;

    public TreeNode()
    {
    }
}
