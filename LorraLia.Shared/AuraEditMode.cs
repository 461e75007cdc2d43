namespace LorraLia.Shared;

/// <summary>
/// What the user may change on a folder and its auras.
/// </summary>
public enum AuraEditMode
{
    Default,
    None,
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
