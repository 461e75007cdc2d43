// Stand-in for the maker's PoeShared library (not served by any registry): renders collections
// for log messages.
using System.Collections.Generic;
using System.Linq;

namespace PoeShared.Scaffolding;

public static class DumpExtensions
{
    public static string DumpToString<T>(this IEnumerable<T> items)
    {
        return $"[{string.Join(", ", items)}]";
    }

    /// <summary>One line per item under the given header.</summary>
    public static string DumpToTable<T>(this IEnumerable<T> items, string header)
    {
        return string.Join("\n", new[] { header }.Concat(items.Select(x => $"\t{x}")));
    }

    public static string ToStringTable<T>(this IEnumerable<T> items, string header = "") => DumpToTable(items, header);
}
