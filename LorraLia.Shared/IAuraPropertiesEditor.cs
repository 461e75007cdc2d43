namespace LorraLia.Shared;

/// <summary>
/// The editor of an aura part; Source is the part being edited.
/// </summary>
public interface IAuraPropertiesEditor
{
    object Source { get; set; }
}
