/*
 * A non-collectible load context that finds dependency assemblies from the .deps.json of one
 * component path. When the runtime cannot find an assembly, OnResolving first reuses a copy
 * already loaded in the context. Otherwise it asks the resolver for a file path and loads that
 * file into the context. Every attempt is logged.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using log4net;
using PoeShared.Logging;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Prism.Modularity;

internal sealed class AssemblyDependencyLoadContext  : AssemblyLoadContext
{
    private static readonly IFluentLog Log = typeof(AssemblyDependencyLoadContext).PrepareLogger();

    private readonly System.Runtime.Loader.AssemblyDependencyResolver assemblyResolver;
    
    public AssemblyDependencyLoadContext(string version, string combine)
        : base(version, false)
    {
        // The resolver reads the dependency manifest that sits beside the component at this path.
        assemblyResolver = new AssemblyDependencyResolver(combine);
        Resolving += OnResolving;
    }

    private Assembly OnResolving(AssemblyLoadContext context, AssemblyName assemblyName)
    {
        // A full-name match gives back the instance already in the context, so the same assembly
        // is not loaded twice from disk.
        var loadedAssembly = context.Assemblies.FirstOrDefault(x => x.FullName == assemblyName.FullName);
        if (loadedAssembly != null)
        {
            return loadedAssembly;
        }
        // This gives null or empty when the manifest does not list the name.
        var assemblyPath = assemblyResolver.ResolveAssemblyToPath(assemblyName);
        var assembly = !string.IsNullOrEmpty(assemblyPath) ? context.LoadFromAssemblyPath(assemblyPath) : null;
        if (assembly == null)
        {
            Log.Warn($"[0_o] Couldn't resolve '{assemblyName.FullName}' in context '{context.Name}' within {context.Assemblies.Count()} preloaded assemblies via {context.Assemblies}");
        }
        Log.Info($"[-_-] Resolved {assembly} for '{assemblyName.FullName}' in context '{context.Name}'");
        // A null result lets other Resolving handlers try, or makes the load fail.
        return assembly;
    }
}
