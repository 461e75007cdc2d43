using System.Collections.Generic;

namespace LorraLia.Shared;

/// <summary>
/// Saved settings that link other auras or folders by id; ids are replaced when a linked item gets a new id.
/// </summary>
public interface IHasLinkedAuraIds
{
    IReadOnlySet<string> LinkedAuraIds { get; }

    void ReplaceId(string previousId, string newId);
}
