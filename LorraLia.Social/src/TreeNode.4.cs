/// <summary>
/// Stores a marked flag, a ushort level, and Left and Right TreeNode links.
/// </summary>
internal sealed class TreeNode{internal bool IsMarked;internal ushort Level;internal TreeNode Left;internal TreeNode Right;}
