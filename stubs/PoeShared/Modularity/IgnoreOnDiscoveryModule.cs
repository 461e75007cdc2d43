// Stand-in for the maker's PoeShared library (not served by any registry): a module type marked
// with it is skipped by module discovery.
using System;

namespace PoeShared.Modularity;

[AttributeUsage(AttributeTargets.Class)]
public sealed class IgnoreOnDiscoveryModule : Attribute
{
}
