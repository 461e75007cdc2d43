// Stand-in for the maker's PoeShared library (not served by any registry): marks a property that
// is left out when two objects are compared.
using System;

namespace PoeShared.Modularity;

[AttributeUsage(AttributeTargets.Property)]
public sealed class ComparisonIgnoreAttribute : Attribute
{
}
