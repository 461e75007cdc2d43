/// <summary>
/// Holds two TreeNode references together as First and Second.
/// </summary>
internal sealed class NodePair
{
    #region Fields

    internal TreeNode First;
    internal TreeNode Second;

    #endregion Fields
}
