using System.Collections.Generic;

namespace LorraLia.UI.Sync.Merge;

/// <summary>
/// Tells the differences between two states of the same settings (JsonMerger).
/// </summary>
internal interface IJsonMerger
{
    bool TryGetDifferences<T>(T current, T original, out IReadOnlyList<string> differences);
}
