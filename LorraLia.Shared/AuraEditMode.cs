namespace LorraLia.Shared;

/// <summary>
/// What the user may change on a folder and its auras.
/// </summary>
public enum AuraEditMode
{
    Default,
    /// <summary>
    /// No lock, as the tree's items read it: the same value as Default.
    /// </summary>
    None = Default,
    Normal,
    Edit,
    Full,
    ReadOnly,
    Disabled,
    Hidden,
    /// <summary>
    /// No lock: the folder sync sets it to undo its read-only lock, so it is the default.
    /// </summary>
    AllowAll = Default,
}
