/*
 * Finds the directory a Prism module was loaded from by matching T's assembly-qualified name
 * against the ModuleType of the catalog's modules and taking the directory of that module's Ref.
 * It throws ApplicationException when the module is not in the catalog or when the directory
 * cannot be found on disk.
 */
using JetBrains.Annotations;
using System;
using System.IO;
using System.Linq;
using LorraLia.Shared.Services;
using PoeShared.Scaffolding;
using Prism.Modularity;

namespace LorraLia.UI.Core.Services
{
    internal sealed class ModulePathResolver : IAppModulePathResolver
    {
        private readonly IModuleCatalog moduleCatalog;

        public ModulePathResolver(IModuleCatalog moduleCatalog)
        {
            this.moduleCatalog = moduleCatalog;
        }

        public DirectoryInfo ResolvePath<T>()
            where T: IModule
        {
            var moduleTypeName = typeof(T).AssemblyQualifiedName;
            // The match is an exact string comparison on the assembly-qualified name, and the
            // first matching module wins.
            var foundModule = moduleCatalog.Modules.FirstOrDefault(x => x.ModuleType == moduleTypeName);
            if (foundModule == null)
            {
                throw new ApplicationException($"Shell with type {moduleTypeName} is not registered in module catalog, catalog: {moduleCatalog.Modules.Select(x => new { x.ModuleName, x.ModuleType, x.Ref }).DumpToString()}");
            }

            // GetDirectoryName returns null for a null Ref or a root path, and the null check
            // covers both cases.
            var shellDirPath = Path.GetDirectoryName(foundModule.Ref);
            if (shellDirPath == null || !Directory.Exists(shellDirPath))
            {
                throw new ApplicationException($@"Could not resolve path of shell module {moduleTypeName}, module {foundModule}");
            }

            return new DirectoryInfo(shellDirPath);
        }
    }
}
