/*
 * Finds the folder on disk that holds a Prism module by matching the type's assembly-qualified
 * name against the module catalog and taking the directory of that entry's Ref. It throws
 * ApplicationException if no entry matches or the folder is missing.
 */
using System;
using System.IO;
using System.Linq;
using LorraLia.Shared.Services;
using Prism.Modularity;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Core.Services
{
    internal sealed class ModulePathResolver : IAppModulePathResolver
    {
        private readonly IModuleCatalog moduleCatalog;

        public ModulePathResolver(IModuleCatalog moduleCatalog)
        {
            this.moduleCatalog = moduleCatalog;
        }

        public DirectoryInfo ResolvePath<T>() where T : IModule
        {
            var moduleType = typeof(T).AssemblyQualifiedName;
            // The match is an exact string comparison on the full assembly-qualified name, so an
            // entry registered under a shorter type name is not found. If there are duplicates,
            // the first one wins.
            var module = moduleCatalog.Modules.FirstOrDefault(x => x.ModuleType == moduleType);
            if (module == null)
            {
                throw new ApplicationException($"Failed to resolve module location for module type {moduleType}, existing modules: {moduleCatalog.Modules.Select(x => new { x.ModuleName, x.ModuleType, Location = x.Ref }).DumpToString()}");
            }

            // Ref is treated as a file path. GetDirectoryName returns null for a null Ref or a
            // root path, and the check below rejects that.
            var modulePath = Path.GetDirectoryName(module.Ref);
            if (modulePath == null || !Directory.Exists(modulePath))
            {
                throw new ApplicationException($"Failed to resolve module location for module {moduleType}, resolved module path {module}");
            }

            return new DirectoryInfo(modulePath);
        }
    }
}
