// Stand-in for the maker's PoeShared library (not served by any registry): the program's start
// arguments and folders.
using System;
using System.Collections.Generic;

namespace PoeShared.Modularity;

public interface IAppArguments
{
    string AppDataDirectory { get; }

    bool IsDebugMode { get; }

    /// <summary>When set, discovered plugin modules load only if PrismModules names them.</summary>
    bool IsLazyMode { get; }

    IReadOnlyList<string> PrismModules { get; }

    /// <summary>Whether the program runs with administrator rights.</summary>
    bool IsElevated => Environment.IsPrivilegedProcess;
}
