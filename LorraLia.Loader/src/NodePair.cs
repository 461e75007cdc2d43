/*
 * Holds two tree nodes and maps selected state numbers to fixed negative codes through a static
 * lookup that uses no instance data.
 */
#pragma warning disable

internal sealed class NodePair
{
    internal TreeNode FirstNode;
    internal TreeNode SecondNode;
    public NodePair() { }
    /// <summary>
    /// The result depends only on the argument, so the same state always yields the same code.
    /// </summary>
    internal static int ResolveState(int state)
    {
        switch (state)
        {
            case 70:
                return -4;

            case 71:
                return -14;

            case 73:
                return -5;

            case 76:
                return -7;

            case 81:
                return -30;

            case 83:
                return -21;

            case 85:
                return -3;

            case 87:
                return -10;

            case 88:
                return -32;

            case 92:
                return -17;

            // Any state not listed above, including zero and negatives, yields -1.
            default:
                return -1;
        }
    }
}
