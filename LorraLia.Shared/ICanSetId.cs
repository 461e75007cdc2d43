namespace LorraLia.Shared;

/// <summary>
/// Settings whose id may be reassigned, e.g. when a child id clashes with another in its aura.
/// </summary>
public interface ICanSetId
{
    string Id { get; set; }
}
