/*
 * Load context for plugin assemblies. It is non-collectible, so its assemblies cannot be unloaded,
 * and it finds dependency paths from the component at pathToDepsResolve.
 */
using System.Runtime.Loader;
using PoeShared.Logging;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Prism.Modularity;

internal sealed partial class PluginAssemblyLoadContext : AssemblyLoadContext
{
    private static readonly IFluentLog log = typeof(PluginAssemblyLoadContext).PrepareLogger();
    private readonly AssemblyDependencyResolver dependencyResolver;

    public PluginAssemblyLoadContext(string name, string pathToDepsResolve)
        : base(name, isCollectible: false)
    {
        dependencyResolver = new AssemblyDependencyResolver(pathToDepsResolve);
        // Resolving is raised only after normal loading fails, so the handler acts as a fallback.
        Resolving += HandleResolving;
    }
}
