namespace LorraLia.Loader.Remote.Blobs
{
	/// <summary>
	/// Declares an internal sealed type with no members, state or behaviour.
	/// </summary>
	internal sealed class BlobCatalog
	{
	}
}
