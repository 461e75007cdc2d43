// Stand-in for the maker's PoeShared library (not served by any registry): a name and a value for
// log tables; a cache entry made on first lookup; a disposable handed to a serial disposable; the
// properties of a type and of the interfaces it extends; whether a property is an indexer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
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

    public static IEnumerable<PropertyInfo> GetAllProperties(this Type type, BindingFlags flags)
    {
        // An interface's own properties leave out those of the interfaces it extends.
        return type.IsInterface
            ? new[] { type }.Concat(type.GetInterfaces()).SelectMany(x => x.GetProperties(flags))
            : type.GetProperties(flags);
    }

    public static bool IsIndexedProperty(this PropertyInfo property) => property.GetIndexParameters().Length > 0;
}
