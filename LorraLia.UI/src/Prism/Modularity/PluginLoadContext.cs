/*
 * Loads a plugin's assemblies in their own load context, reusing any assembly the default context
 * already holds and otherwise finding files through the plugin's dependency metadata; failures are
 * only logged.
 */
#nullable enable
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using log4net;

namespace LorraLia.UI.Prism.Modularity
{
    internal sealed class PluginLoadContext : AssemblyLoadContext
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(PluginLoadContext));

        private readonly System.Runtime.Loader.AssemblyDependencyResolver resolver;

        public PluginLoadContext(string name, string pluginPath)
            : base(name, NumericArrays.GetInt32(0) != 0)
        {
            // The resolver maps assembly names to files using the dependency data next to
            // pluginPath.
            resolver = new System.Runtime.Loader.AssemblyDependencyResolver(pluginPath);
            Resolving += OnResolving;
        }

        protected override System.Reflection.Assembly Load(System.Reflection.AssemblyName assemblyName)
        {
            Log.Debug($"[{Name}] Load requested for {assemblyName.FullName}");
            // Reusing the default context's copy keeps shared types identical, so plugin objects
            // can be cast to host interfaces.
            if (Default.Assemblies.Any(assembly => assembly.FullName == assemblyName.FullName))
            {
                return Default.LoadFromAssemblyName(assemblyName);
            }
            
            var path = resolver.ResolveAssemblyToPath(assemblyName);
            if (path == null)
            {
                Log.Warn($"[{Name}] Failed to resolve path of assembly {assemblyName.FullName}");
                // Returning null lets the runtime fall back to the default context and then raise
                // Resolving.
                return null;
            }

            var asem = LoadFromAssemblyPath(path);
            Log.Debug($"[{Name}] Loaded {assemblyName.FullName}: {asem?.FullName}");
            return asem;
        }
        
        private System.Reflection.Assembly? OnResolving(AssemblyLoadContext context, System.Reflection.AssemblyName assemblyName)
        {
            Log.Debug($"[{Name}] Resolve requested for {assemblyName}");
            // Only logs; returning null leaves the load failed unless another handler resolves it.
            return null;
        }
    }
}
