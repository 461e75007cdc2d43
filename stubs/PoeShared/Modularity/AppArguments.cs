// Stand-in for the maker's PoeShared library (not served by any registry): the start arguments
// read from the command line (--debugMode, --lazyMode, --prismModule=<name>, repeatable) and the
// per-user data folder %AppData%\<appName>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PoeShared.Modularity;

public sealed class AppArguments : IAppArguments, IAppConfig
{
    private const string PrismModulePrefix = "--prismModule=";

    public AppArguments(string appName, IReadOnlyList<string> args)
    {
        AppDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appName);
        IsDebugMode = args.Contains("--debugMode", StringComparer.OrdinalIgnoreCase);
        IsLazyMode = args.Contains("--lazyMode", StringComparer.OrdinalIgnoreCase);
        PrismModules = args
            .Where(x => x.StartsWith(PrismModulePrefix, StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Substring(PrismModulePrefix.Length))
            .ToArray();
    }

    public string AppDataDirectory { get; }

    public bool IsDebugMode { get; }

    public bool IsLazyMode { get; }

    public IReadOnlyList<string> PrismModules { get; }
}
