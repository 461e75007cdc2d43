// Stand-in for the maker's PoeShared library (not served by any registry): a name and a value for
// log tables; a cache entry made on first lookup; a disposable handed to a serial disposable.
using System;
using System.Reactive.Disposables;
using DynamicData;
using DynamicData.Kernel;

namespace PoeShared.Scaffolding;

public sealed record NameValuePair<TName, TValue>(TName Name, TValue Value);

public static class EditorExtensions
{
    public static Optional<TObject> ComputeIfAbsent<TObject, TKey>(this ISourceCache<TObject, TKey> cache, TKey key, Func<TKey, TObject> factory)
        where TObject : notnull
        where TKey : notnull
    {
        var existing = cache.Lookup(key);
        if (existing.HasValue)
        {
            return existing;
        }

        var value = factory(key);
        cache.AddOrUpdate(value);
        return Optional<TObject>.Create(value);
    }

    public static T AssignTo<T>(this T disposable, SerialDisposable serialDisposable) where T : IDisposable
    {
        serialDisposable.Disposable = disposable;
        return disposable;
    }
}
