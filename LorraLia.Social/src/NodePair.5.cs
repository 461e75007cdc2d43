/// <summary>
/// Holds two LinkNode references, which start out null until assigned.
/// </summary>
sealed class NodePair {

	internal LinkNode First;
	internal LinkNode Second;

}
