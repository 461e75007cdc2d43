using System.IO;
using System.Reflection;

namespace LorraLia.Shared.Services;

/// <summary>
/// The folder that an assembly was loaded from.
/// </summary>
public static class AssemblyExtensions
{
    public static DirectoryInfo ResolveModulePath(this Assembly assembly)
    {
        return new DirectoryInfo(Path.GetDirectoryName(assembly.Location) ?? string.Empty);
    }
}
