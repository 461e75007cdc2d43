/// <summary>
/// Mutable value pair of two public integer fields, copied on assignment.
/// </summary>
internal struct IntPair
{
    public int X;
    public int Y;
}
