/*
 * Builds a flat list of bindable property paths for a type by walking public instance properties
 * breadth-first, and caches that list per type. The queue starts with the type's own properties at
 * depth 0. Each dequeued property is listed if it is a leaf value. Its own properties are queued,
 * with a dotted path and a depth one higher, only while it is under MaxDepth and its type passes
 * the collection check.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LorraLia.Shared;
using LorraLia.Shared.Bindings;
using PoeShared.Logging;
using PoeShared.Native;
using PoeShared.Scaffolding;
using ReactiveUI;

namespace LorraLia.UI.Bindings.Models;

internal sealed class BindablePropertyRepository : DisposableReactiveObject, IBindablePropertyRepository
{
    private static readonly IFluentLog Log = typeof(BindablePropertyRepository).PrepareLogger();

    private readonly ConcurrentDictionary<Type, IReadOnlyList<BindablePropertyInfo>> cache = new();

    public BindablePropertyRepository()
    {
    }

    /// <summary>
    /// Properties at depth 3 are still listed but not expanded, so the longest path has four
    /// segments, for example A.B.C.D.
    /// </summary>
    public int MaxDepth { get; } = 3;
        
    public BindablePropertyInfo GetPropertyOrDefault(Type type, string path)
    {
        // Exact, case-sensitive match on the full dotted path; returns default when nothing
        // matches.
        return GetProperties(type).FirstOrDefault(x => x.PropertyPath == path);
    }

    public IReadOnlyList<BindablePropertyInfo> GetProperties(Type type)
    {
        // Under concurrent first calls for one type the factory may run more than once, but only
        // one list is stored.
        return cache.GetOrAdd(type, GetPropertiesInternal);
    }

    private IReadOnlyList<BindablePropertyInfo> GetPropertiesInternal(Type type)
    {
        var queue = new Queue<BindablePropertyInfo>(GetPropertiesFromType(type, type, null));

        var result = new List<BindablePropertyInfo>();
        while (queue.TryDequeue(out var property))
        {
            // Listing and expanding are decided separately, so a property can be listed, expanded,
            // both or neither.
            if (IsSimpleProperty(property))
            {
                result.Add(property);
            }

            // The depth cap also ends the walk for types that refer back to themselves.
            if (property.Depth >= MaxDepth)
            {
                continue;
            }

            if (!IsCanBindType(property))
            {
                continue;
            }

            GetPropertiesFromType(type, property.PropertyInfo.PropertyType, property)
                .ForEach(queue.Enqueue);
        }

        return result;
    }

    private bool IsSimpleProperty(BindablePropertyInfo propertyInfo)
    {
        if (propertyInfo.PropertyInfo.IsIndexedProperty())
        {
            return false;
        }
            
        // string and IWindowHandle count as leaf values even though they are reference types;
        // value types fall through to true.
        if (propertyInfo.PropertyInfo.PropertyType == typeof(string)
            || propertyInfo.PropertyInfo.PropertyType == typeof(IWindowHandle))
        {
            return true;
        }

        if (propertyInfo.PropertyInfo.PropertyType.IsClass
            || propertyInfo.PropertyInfo.PropertyType.IsInterface
           )
        {
            return false;
        }
            
        return true;
    }

    private bool IsCanBindType(BindablePropertyInfo propertyInfo)
    {
        if (propertyInfo.PropertyInfo.IsIndexedProperty())
        {
            return false;
        }
            
        // GetInterface matches by the name ICollection`1, so any implemented ICollection<T> passes
        // whatever T is; other types are never expanded.
        if (propertyInfo.PropertyInfo.PropertyType.GetInterface(typeof(ICollection<>).Name) == null)
        {
            return false;
        }

        if (propertyInfo.PropertyInfo.PropertyType == typeof(IAuraContext))
        {
            return false;
        }
            
        return true;
    }

    private IEnumerable<BindablePropertyInfo> GetPropertiesFromType(Type rootType, Type type, BindablePropertyInfo getter)
    {
        // Child paths get the parent path plus a dot, for example Size then Size.Width; root
        // properties have no prefix and no Description.
        var parentPropertyPath = getter == null ? string.Empty : $"{getter.PropertyPath}.";
        return type.GetAllProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(x => x.CanRead || x.CanWrite)
            .Select(prop => new BindablePropertyInfo
            {
                RootType = rootType,
                PropertyInfo = prop,
                PropertyPath = $"{parentPropertyPath}{prop.Name}",
                Description = getter == null ? null : $"{parentPropertyPath}{prop.Name} : {rootType.Name}",
                Name = $"{parentPropertyPath}{prop.Name}",
                Depth = getter == null ? 0 : getter.Depth + 1,
            });
    }

    /// <summary>
    /// Records compare by value, so keys with equal ParentType and PropertyPath are equal.
    /// </summary>
    private sealed record PropertyLookupKey
    {
        public Type ParentType { get; init; }

        public string PropertyPath { get; init; }
    }
}
