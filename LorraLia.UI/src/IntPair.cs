/// <summary>
/// Holds two int values as public mutable fields; being a struct, it is copied on assignment.
/// </summary>
internal struct IntPair
{
	public int First;
	public int Second;
}
