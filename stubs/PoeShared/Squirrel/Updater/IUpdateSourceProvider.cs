// Stand-in for the maker's PoeShared.Squirrel library (not served by any registry): the update
// sources the updater may download from, and the one it uses.
using System.Collections.Generic;

namespace PoeShared.Squirrel.Updater;

public interface IUpdateSourceProvider
{
    IReadOnlyList<UpdateSourceInfo> KnownSources { get; }

    UpdateSourceInfo UpdateSource { get; set; }
}
