// Stand-in for the maker's PoeShared.Squirrel library (not served by any registry): the update
// sources the program names, the first of them in use until another is chosen.
using System.Collections.Generic;
using System.Linq;

namespace PoeShared.Squirrel.Updater;

public sealed class UpdateSourceProvider : IUpdateSourceProvider
{
    public UpdateSourceProvider(IReadOnlyList<UpdateSourceInfo> knownSources)
    {
        KnownSources = knownSources;
        UpdateSource = knownSources.FirstOrDefault();
    }

    public IReadOnlyList<UpdateSourceInfo> KnownSources { get; }

    public UpdateSourceInfo UpdateSource { get; set; }
}
