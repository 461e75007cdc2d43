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
    AllowAll,
    ReadOnly,
    Disabled,
    Hidden
}
