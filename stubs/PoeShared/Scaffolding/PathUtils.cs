// Stand-in for the maker's PoeShared library (not served by any registry): helpers over the
// slash-separated paths of the aura tree.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PoeShared.Scaffolding;

public static class PathUtils
{
    /// <summary>The path relative to basePath as one full path.</summary>
    public static string ExpandPath(string basePath, string relativePath)
    {
        return string.IsNullOrEmpty(basePath) ? relativePath : Path.Combine(basePath, relativePath ?? string.Empty);
    }

    /// <summary>The name itself when it is free, otherwise the first free of "name (1)", "name (2)"...</summary>
    public static string GenerateValidName(string name, Func<string, bool> isFree)
    {
        var candidate = name;
        for (var idx = 1; !isFree(candidate); idx++)
        {
            candidate = $"{name} ({idx})";
        }

        return candidate;
    }

    /// <summary>True when path is directory itself or lies below it.</summary>
    public static bool IsDirOrSubDir(string directory, string path)
    {
        var dir = (directory ?? string.Empty).TrimEnd('/', '\\');
        var candidate = path ?? string.Empty;
        if (dir.Length == 0)
        {
            return true;
        }

        return string.Equals(dir, candidate.TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase) ||
               candidate.Length > dir.Length && candidate.StartsWith(dir, StringComparison.OrdinalIgnoreCase) && candidate[dir.Length] is '/' or '\\';
    }

    /// <summary>The deepest directory that holds every one of the paths ("" when they share none).</summary>
    public static string GetCommonRootDirectory(this IEnumerable<string> paths)
    {
        var parts = paths.Select(x => (x ?? string.Empty).Split('/', '\\', StringSplitOptions.RemoveEmptyEntries)).ToArray();
        var common = parts.FirstOrDefault() ?? Array.Empty<string>();
        foreach (var path in parts)
        {
            common = common.Zip(path).TakeWhile(x => x.First == x.Second).Select(x => x.First).ToArray();
        }

        return string.Join("/", common);
    }

    /// <summary>The number of parts of the path: "a/b/c" gives 3, an empty path 0.</summary>
    public static int GetDepth(string path)
    {
        return (path ?? string.Empty).Split('/', '\\', StringSplitOptions.RemoveEmptyEntries).Length;
    }
}
