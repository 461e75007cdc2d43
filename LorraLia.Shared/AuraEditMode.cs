namespace LorraLia.Shared;

/// <summary>
/// What the user may change on a folder and its auras, from no lock to the strictest. The first
/// commit's copies read one value under several names: the unlocked default is also None (the tree's
/// items), Edit and Disabled (the lock checks of the folder service's and the workspace's copies)
/// and AllowAll (the folder sync's unlock); the folder sync's read-only lock is Normal.
/// </summary>
public enum AuraEditMode
{
    Default,
    None = Default,
    Edit = Default,
    Disabled = Default,
    AllowAll = Default,
    Normal,
    ReadOnly = Normal,
    Full,
    Hidden,
}
