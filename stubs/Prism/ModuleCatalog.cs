// Stand-in for Prism (the open-source MVVM library): the module catalog. It holds the module
// entries, runs the subclass's InnerLoad once on Initialize, checks names and dependencies, and
// orders a list of modules so that each module's dependencies come before it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prism.Modularity
{
    public interface IModuleCatalog
    {
        IEnumerable<IModuleInfo> Modules { get; }

        IModuleCatalog AddModule(IModuleInfo moduleInfo);

        void Initialize();

        /// <summary>The modules that the given module depends on directly.</summary>
        IEnumerable<IModuleInfo> GetDependentModules(IModuleInfo moduleInfo);

        /// <summary>The given modules with all their dependencies, each after its dependencies.</summary>
        IEnumerable<IModuleInfo> CompleteListWithDependencies(IEnumerable<IModuleInfo> modules);
    }

    public static class ModuleCatalogExtensions
    {
        public static bool Exists(this IModuleCatalog catalog, string moduleName)
        {
            return catalog.Modules.Any(x => x.ModuleName == moduleName);
        }
    }

    public class ModuleCatalog : IModuleCatalog
    {
        private readonly List<IModuleInfo> modules = new List<IModuleInfo>();
        private bool isLoaded;

        public IEnumerable<IModuleInfo> Modules => modules.ToArray();

        public virtual IModuleCatalog AddModule(IModuleInfo moduleInfo)
        {
            if (this.Exists(moduleInfo.ModuleName))
            {
                throw new InvalidOperationException($"Module {moduleInfo.ModuleName} is already in the catalog");
            }

            modules.Add(moduleInfo);
            return this;
        }

        public virtual void Initialize()
        {
            if (!isLoaded)
            {
                isLoaded = true;
                InnerLoad();
            }

            // Throws on a missing dependency or a dependency cycle.
            CompleteListWithDependencies(modules);
        }

        /// <summary>Fills the catalog; runs once, on the first Initialize.</summary>
        protected virtual void InnerLoad()
        {
        }

        public virtual IEnumerable<IModuleInfo> GetDependentModules(IModuleInfo moduleInfo)
        {
            return (moduleInfo.DependsOn ?? Enumerable.Empty<string>())
                .Select(name => modules.FirstOrDefault(x => x.ModuleName == name)
                                ?? throw new InvalidOperationException($"Module {moduleInfo.ModuleName} depends on {name}, which is not in the catalog"))
                .ToArray();
        }

        public virtual IEnumerable<IModuleInfo> CompleteListWithDependencies(IEnumerable<IModuleInfo> modules)
        {
            var result = new List<IModuleInfo>();
            var visiting = new HashSet<IModuleInfo>();

            void Visit(IModuleInfo module)
            {
                if (result.Contains(module))
                {
                    return;
                }

                if (!visiting.Add(module))
                {
                    throw new InvalidOperationException($"Module {module.ModuleName} depends on itself");
                }

                foreach (var dependency in GetDependentModules(module))
                {
                    Visit(dependency);
                }

                result.Add(module);
            }

            foreach (var module in modules)
            {
                Visit(module);
            }

            return result;
        }
    }
}
