/*
 * Implements IAppModulePathResolver over a Prism IModuleCatalog received through the constructor
 * and kept in a read-only field.
 */
using LorraLia.Shared;
using LorraLia.Shared.Services;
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
    }
}
