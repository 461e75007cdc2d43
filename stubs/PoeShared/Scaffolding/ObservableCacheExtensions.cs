// Stand-in for the maker's PoeShared library (not served by any registry): a dictionary-style
// lookup on a DynamicData cache, the current value of one of its keys; replaces a cache's items
// with a new set, changing only what differs.
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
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

    public static bool TryGetValue<TObject, TKey, TValue>(this IObservableCache<TObject, TKey> cache, TKey key, out TValue value, Func<TObject, TValue> selector)
    {
        var item = cache.Lookup(key);
        value = item.HasValue ? selector(item.Value) : default;
        return item.HasValue;
    }

    /// <summary>
    /// The value under the key, now and after each change; default while the key is absent.
    /// </summary>
    public static IObservable<TObject> WatchCurrentValue<TObject, TKey>(this IObservableCache<TObject, TKey> cache, TKey key)
    {
        return Observable.Defer(() =>
        {
            var changes = cache.Watch(key).Select(x => x.Reason == ChangeReason.Remove ? default : x.Current);
            return cache.Lookup(key).HasValue ? changes : changes.StartWith(default(TObject));
        });
    }
}
