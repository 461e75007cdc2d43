// Stand-in for the maker's PoeShared library (not served by any registry): the store of the
// program's settings objects, one per type.
using System.Collections.Generic;

namespace PoeShared.Modularity;

public interface IConfigProvider
{
    /// <summary>The stored settings, keyed by the full name of their type.</summary>
    IReadOnlyDictionary<string, IPoeEyeConfig> Configs { get; }

    /// <summary>Reads the stored settings again, dropping what is held in memory.</summary>
    void Reload();

    /// <summary>Replaces the stored settings of the config's type and writes them out.</summary>
    void Save(IPoeEyeConfig config);
}
