/// <summary>
/// Tree node with Left and Right children, a ushort Weight and an IsMarked flag; MapCode turns
/// eight listed codes into fixed negative values, and any other code into -1.
/// </summary>
internal sealed class TreeNode
{
    internal bool     IsMarked;
    internal ushort   Weight;
    internal TreeNode Right;
    internal TreeNode Left;

    internal static int MapCode(int code)
    {
        switch (code)
        {
        case 92: return -55;
        case 93: return -54;
        case 95: return -56;
        case 96: return -57;
        case 98: return -64;
        case 102: return -59;
        case 103: return -58;
        case 104: return -61;
        default: return -1;
        }
    }
}
