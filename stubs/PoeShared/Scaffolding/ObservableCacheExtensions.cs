// Stand-in for the maker's PoeShared library (not served by any registry): a dictionary-style
// lookup on a DynamicData cache; replaces a cache's items with a new set, changing only what differs.
using System.Collections.Generic;
using DynamicData;

namespace PoeShared.Scaffolding;

public static class ObservableCacheExtensions
{
    public static bool TryGetValue<TObject, TKey>(this IObservableCache<TObject, TKey> cache, TKey key, out TObject value)
    {
        var item = cache.Lookup(key);
        value = item.HasValue ? item.Value : default;
        return item.HasValue;
    }

    public static void EditDiff<TObject, TKey>(this ISourceCache<TObject, TKey> cache, IEnumerable<TObject> items)
        where TObject : notnull
        where TKey : notnull
    {
        cache.EditDiff(items, EqualityComparer<TObject>.Default);
    }
}
