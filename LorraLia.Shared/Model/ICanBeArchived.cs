namespace LorraLia.Shared.Model;

/// <summary>
/// An aura that may be archived: kept in the tree but hidden.
/// </summary>
public interface ICanBeArchived
{
    bool IsArchived { get; }
}
