// Stand-in for the maker's PoeShared library (not served by any registry): runs an action on each
// item of a sequence (or awaits it, one after another); reads a null sequence as an empty one;
// joins, tests and indexes sequences; adds an item to a collection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PoeShared.Scaffolding;

public static class EnumerableExtensions
{
    public static T AddTo<T>(this T item, ICollection<T> collection)
    {
        collection.Add(item);
        return item;
    }

    public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
    {
        foreach (var item in items)
        {
            action(item);
        }
    }

    public static async Task ForEachAsync<T>(this IEnumerable<T> items, Func<T, Task> action)
    {
        foreach (var item in items)
        {
            await action(item);
        }
    }

    public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T> items)
    {
        return items ?? Enumerable.Empty<T>();
    }

    public static bool IsEmpty<T>(this IEnumerable<T> items)
    {
        return !items.Any();
    }

    public static string JoinStrings<T>(this IEnumerable<T> items, string separator)
    {
        return string.Join(separator, items);
    }

    /// <summary>A dictionary of the items in which a later item replaces an earlier one with the same key.</summary>
    public static Dictionary<TKey, TValue> ToDictionaryWithReplacement<T, TKey, TValue>(this IEnumerable<T> items, Func<T, TKey> keySelector, Func<T, TValue> valueSelector)
    {
        var result = new Dictionary<TKey, TValue>();
        foreach (var item in items)
        {
            result[keySelector(item)] = valueSelector(item);
        }

        return result;
    }
}
