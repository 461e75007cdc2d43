/// <summary>
/// Holds two TreeNode references; MapCode turns ten listed codes into fixed negative values and
/// returns -1 for any other code.
/// </summary>
internal sealed class TreePair
{
	// Fields
	internal TreeNode Primary;
	internal TreeNode Secondary;

	// Constructors
	public TreePair() : base()
	{
	}

	// Methods
	internal static int MapCode(int code)
	{
		switch (code)
		{
		case 22:
			return -12;
		case 27:
			return -10;
		case 30:
			return -58;
		case 31:
			return -15;
		case 33:
			return -64;
		case 34:
			return -11;
		case 35:
			return -9;
		case 36:
			return -61;
		case 40:
			return -16;
		case 41:
			return -54;
		default:
			return -1;
		}
	}
}
