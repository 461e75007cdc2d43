/*
 * Helpers for module discovery: dnlib metadata scans for bootstrapper types and attributes,
 * loading raw bytes into an AssemblyLoadContext, listing file-backed assemblies of the current
 * domain, and resolving missing assemblies from module folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using dnlib.DotNet;

namespace LorraLia.UI.Prism.Modularity
{
    internal sealed partial class AppModuleCatalog
    {
        /// <summary>
        /// Matches non-abstract classes whose own interface list names IAppBootstrapper. dnlib's
        /// Interfaces holds only directly declared interfaces, so a class that inherits the
        /// interface through a base class is not matched.
        /// </summary>
        private static TypeDef[] GetTypesFromModule(ModuleDefMD module)
        {
            return module.GetTypes()
                .Where(x => x.HasInterfaces)
                .Where(x => x.IsClass && x.IsAbstract == false)
                .Where(x => x.Interfaces.Any(xc => xc.Interface.FullName == PrismBootstrapperName))
                .ToArray();
        }

        /// <summary>
        /// Drops dynamic assemblies, checked by type and by the runtime's internal builder type
        /// name. Also drops any assembly without a file location, such as one loaded from a stream.
        /// </summary>
        private static IEnumerable<Assembly> GetCurrentDomainAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies().Cast<Assembly>()
                .Where(assembly =>
                    !(assembly is System.Reflection.Emit.AssemblyBuilder
                      || assembly.GetType().FullName ==
                      "System.Reflection.Emit.InternalAssemblyBuilder"
                      || String.IsNullOrEmpty(assembly.Location))).ToArray();
        }

        /// <summary>
        /// Parses metadata only. A non-.NET file raises BadImageFormatException and any other parse
        /// error is also caught; both cases return null, which callers filter out.
        /// </summary>
        private static ModuleDefMD LoadAssembly(byte[] buffer, ModuleContext context, string dllFile = default)
        {
            try
            {
                return ModuleDefMD.Load(buffer, context);
            }
            catch (BadImageFormatException ex)
            {
                Log.Warn($"Assembly {(string.IsNullOrEmpty(dllFile) ? "bytes" : $"file {dllFile}")} (length={buffer.Length}, message: {ex.Message}) is not .NET assembly, skipping");
                return null;
            }
            catch (Exception ex)
            {
                Log.Warn($"Failed to load assembly from {buffer.Length}", ex);
                return null;
            }
        }
        
        /// <summary>
        /// The returned assembly has no file Location, so GetCurrentDomainAssemblies does not list
        /// it.
        /// </summary>
        private static Assembly LoadAssemblyFromBytes(AssemblyLoadContext loadContext, byte[] buffer)
        {
            Log.Debug($"Loading assembly to {loadContext}, buffer size: {buffer.Length}");
            
            using var memStream = new MemoryStream(buffer);
            var assembly = loadContext.LoadFromStream(memStream);
            var name = assembly.GetName().Name;
            Log.Debug($"Loaded {name} (stream length: {buffer.Length}, assemblyInfo: {(new {assembly.FullName, assembly.EntryPoint, assembly.ImageRuntimeVersion, assembly.IsFullyTrusted})})");
            return assembly;
        }

        /// <summary>
        /// Matches attributes by T's full name, so any attribute type with the same namespace and
        /// name counts. Returns an empty sequence when the source has no attributes.
        /// </summary>
        private static IEnumerable<CustomAttribute> FindAttributes<T>(IHasCustomAttribute source)
        {
            if (!source.HasCustomAttributes)
            {
                return ArraySegment<CustomAttribute>.Empty;
            }
            return source.CustomAttributes.FindAll(typeof(T).FullName).ToArray();
        }

        /// <summary>
        /// Probes the folder of each catalog module's DLL, in catalog order and without repeats,
        /// for the requested name plus .dll, e.g. Foo.Core resolves to Foo.Core.dll. The first hit
        /// is loaded into the context that raised the event, and versions are not compared. No hit
        /// returns null, so resolution fails as usual.
        /// </summary>
        private Assembly ResolveAssembliesFromAppSubfolders(AssemblyLoadContext appLoadContext, AssemblyName requestedAssembly)
        {
            // Satellite assemblies for other cultures return null here; probing module folders for
            // them would find nothing or the wrong resource. So does a resolve before InnerLoad sets
            // the catalog.
            if (moduleCatalog == null || !string.IsNullOrEmpty(requestedAssembly.CultureName) && !string.Equals(requestedAssembly.CultureName, SatelliteResourceLanguage, StringComparison.Ordinal))
            {
                return null;
            }
            var assemblySearchDirs = moduleCatalog.Modules
                .Select(x => x.Ref)
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(Path.GetDirectoryName)
                .Where(x => !string.IsNullOrEmpty(x) && Directory.Exists(x))
                .Distinct()
                .ToArray();
                    
            foreach (var directory in assemblySearchDirs)
            {
                if (string.IsNullOrEmpty(directory))
                {
                    continue;
                }
                var requestedAssemblyPath = Path.Combine(directory, $"{requestedAssembly.Name}.dll");
                if (File.Exists(requestedAssemblyPath))
                {
                    return appLoadContext.LoadFromAssemblyPath(requestedAssemblyPath);
                }
            }
            return null;
        }
    }
}
