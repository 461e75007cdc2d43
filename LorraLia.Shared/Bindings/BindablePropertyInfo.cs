using System;
using System.Collections.Generic;
using System.Reflection;

namespace LorraLia.Shared.Bindings;

/// <summary>
/// The product's own code (no file of the first commit holds it): one property of a type that a
/// binding can read or write, by its dotted path from the root type.
/// </summary>
public sealed record BindablePropertyInfo
{
    public Type RootType { get; init; }

    public PropertyInfo PropertyInfo { get; init; }

    public string PropertyPath { get; init; }

    public string Name { get; init; }

    public string Description { get; init; }

    public int Depth { get; init; }
}

/// <summary>Lists the bindable properties of a type.</summary>
public interface IBindablePropertyRepository
{
    BindablePropertyInfo GetPropertyOrDefault(Type type, string path);

    IReadOnlyList<BindablePropertyInfo> GetProperties(Type type);
}
