/// <summary>
/// Binary tree node holding a flag, a ushort symbol and two child links.
/// </summary>
internal sealed class TreeNode
{
    #region Fields

    internal bool Flag;
    internal ushort Symbol;
    internal TreeNode Left;
    internal TreeNode Right;

    #endregion Fields
}
