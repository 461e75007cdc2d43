// Stand-in for the maker's PoeShared library (not served by any registry): runs an action on each
// item of a sequence; reads a null sequence as an empty one.
using System;
using System.Collections.Generic;
using System.Linq;

namespace PoeShared.Scaffolding;

public static class EnumerableExtensions
{
    public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
    {
        foreach (var item in items)
        {
            action(item);
        }
    }

    public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T> items)
    {
        return items ?? Enumerable.Empty<T>();
    }
}
