/*
 * Finds a Prism module's directory by passing the assembly that defines module type T to
 * ResolveModulePath.
 */
using System.IO;
using System.Reflection;
using LorraLia.Shared.Services;
using Prism.Modularity;

namespace LorraLia.UI.Core.Services
{
    internal sealed class AppModulePathResolver : IAppModulePathResolver
    {
        public DirectoryInfo ResolvePath<T>() where T : IModule
        {
            var moduleType = typeof(T);
            var assembly = moduleType.Assembly;
            return assembly.ResolveModulePath();
        }
    }
}
