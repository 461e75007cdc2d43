/*
 * Builds and caches, per root type, a flat list of bindable public instance properties, including
 * nested ones reached through properties whose type implements IAuraContext. GetProperties fills
 * the cache on first use by walking the property graph breadth-first, and GetPropertyOrDefault
 * scans that list by dotted path. Nesting stops at MaxDepth.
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

namespace LorraLia.UI.Bindings.Models;

internal sealed class BindablePropertyRepository : DisposableReactiveObject, IBindablePropertyRepository
{
    private static readonly IFluentLog Log = typeof(BindablePropertyRepository).PrepareLogger();

    /// <summary>
    /// GetOrAdd may run BuildPropertyTree twice when threads race on a new type, but only one list
    /// is stored.
    /// </summary>
    private readonly ConcurrentDictionary<Type, IReadOnlyList<BindablePropertyInfo>> cachedBindables =
        new ConcurrentDictionary<Type, IReadOnlyList<BindablePropertyInfo>>();
    
    /// <summary>
    /// Top-level properties have depth 0, so the default allows paths of up to four segments, such
    /// as "A.B.C.D".
    /// </summary>
    private int maxDepth = 3;

    public int MaxDepth
    {
        get => maxDepth;
        init
        {
            if (maxDepth == value)
            {
                return;
            }

            maxDepth = value;
            RaisePropertyChanged();
        }
    }

    public BindablePropertyInfo GetPropertyOrDefault(Type type, string  path)
    {
        return GetProperties(type).FirstOrDefault(x => x.PropertyPath == path);
    }
    
    public IReadOnlyList<BindablePropertyInfo> GetProperties(Type type)
    {
        return cachedBindables.GetOrAdd(type, BuildPropertyTree);
    }

    /// <summary>
    /// Listing and expanding are decided separately: a context-typed property is usually a class,
    /// so it is not listed, yet its children are still queued.
    /// </summary>
    private IReadOnlyList<BindablePropertyInfo> BuildPropertyTree(Type type)
    {
        var enumeratedProperties = new Queue<BindablePropertyInfo>(Enumerate(type, type, null));
        var result = new List<BindablePropertyInfo>();
        while (enumeratedProperties.TryDequeue(out var prop))
        {
            var isValidProperty = IsValidPropertyInfo(prop);
            if (isValidProperty)
            {
                result.Add(prop);
            }

            // A property at MaxDepth may still be listed, but its children are not enumerated,
            // which bounds recursion through context types.
            if (prop.Depth >= MaxDepth)
            {
                continue;
            }

            if (IsComplexPropertyInfo(prop))
            {
                Enumerate(type, prop.PropertyInfo.PropertyType, prop).ForEach(enumeratedProperties.Enqueue);
            }
        }

        return result;
    }

    private bool IsValidPropertyInfo(BindablePropertyInfo bindablePropertyInfo)
    {
        if (bindablePropertyInfo.PropertyInfo.IsIndexedProperty())
        {
            return false;
        }

        // string and IWindowHandle are the only reference types accepted; value types such as
        // numbers, bools and enums fall through to true.
        if (bindablePropertyInfo.PropertyInfo.PropertyType == typeof(string)
            || bindablePropertyInfo.PropertyInfo.PropertyType == typeof(IWindowHandle))
        {
            return true;
        }

        if (bindablePropertyInfo.PropertyInfo.PropertyType.IsClass
            || bindablePropertyInfo.PropertyInfo.PropertyType.IsInterface)
        {
            return false;
        }

        return true;
    }

    private bool IsComplexPropertyInfo(BindablePropertyInfo bindablePropertyInfo)
    {
        if (bindablePropertyInfo.PropertyInfo.IsIndexedProperty())
        {
            return false;
        }
        
        // GetInterface matches the interface by simple name; the bare IAuraContext type is
        // excluded below.
        if (bindablePropertyInfo.PropertyInfo.PropertyType.GetInterface(nameof(IAuraContext)) == null)
        {
            return false;
        }

        if (bindablePropertyInfo.PropertyInfo.PropertyType == typeof(IAuraContext))
        {
            return false;
        }

        return true;
    }
    
    private IEnumerable<BindablePropertyInfo> Enumerate(Type rootType, Type type, BindablePropertyInfo parentProperty)
    {
        // For child B of top-level A on root type Foo: PropertyPath and Name "A.B", Description
        // "A.B.Foo", Depth 1; top-level properties get a null Description.
        var currentPath = parentProperty == null ? string.Empty : parentProperty.PropertyPath + ".";
        return type.GetAllProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(x => x.CanRead || x.CanWrite)
            .Select(x => new BindablePropertyInfo
            {
                RootType = rootType,
                PropertyInfo = x,
                PropertyPath = currentPath + x.Name,
                Description = parentProperty == null ? null : $"{currentPath}{x.Name}.{rootType.Name}",
                Name = currentPath + x.Name,
                Depth = parentProperty == null ? 0 : parentProperty.Depth + 1
            });
    }

    private sealed record PropertyCacheKey
    {
        public Type ParentType { get; init; }
        public string PropertyPath { get; init; }
    }
}
