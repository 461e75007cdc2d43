namespace LorraLia.Shared;

/// <summary>
/// An aura or a folder of the aura tree, as the tree and the importer compare them.
/// </summary>
public interface IAuraItemModel : IAuraModel
{
    string FullPath { get; }
}
