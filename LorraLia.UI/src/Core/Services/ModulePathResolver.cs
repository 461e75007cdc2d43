/*
 * Implements IAppModulePathResolver on top of the Prism module catalog passed to its constructor.
 */
using LorraLia.Shared.Services;
using Prism.Modularity;

namespace LorraLia.UI.Core.Services;

internal sealed partial class ModulePathResolver : IAppModulePathResolver
{
    private readonly IModuleCatalog moduleCatalog;

    public ModulePathResolver(IModuleCatalog moduleCatalog)
    {
        this.moduleCatalog = moduleCatalog;
    }
}
