// Stand-in for the maker's PoeShared library (not served by any registry): a dictionary-style
// lookup on a DynamicData cache.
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
}
