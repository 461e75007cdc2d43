using System.IO;
using Prism.Modularity;

namespace LorraLia.Shared.Services;

/// <summary>
/// The folder that a module's assembly was loaded from.
/// </summary>
public interface IAppModulePathResolver
{
    DirectoryInfo ResolvePath<T>() where T : IModule;
}
