/// <summary>
/// Node carrying a marked flag, a 16-bit tag, and left and right links.
/// </summary>
sealed class LinkNode {

	internal bool IsMarked;
	internal ushort Tag;
	internal LinkNode Left;
	internal LinkNode Right;

}
