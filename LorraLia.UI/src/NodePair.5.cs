/// <summary>
/// Carries two tree node references together, with no logic of its own.
/// </summary>
internal sealed class NodePair {
    internal TreeNode First;
    internal TreeNode Second;
}
