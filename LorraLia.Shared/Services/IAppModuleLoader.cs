using System.IO;

namespace LorraLia.Shared.Services;

/// <summary>
/// Finds the plugin modules on disk and loads modules handed over as assembly bytes.
/// </summary>
public interface IAppModuleLoader
{
    DirectoryInfo ModulesDirectory { get; }

    DirectoryInfo AppDomainDirectory { get; }

    /// <summary>Loads the assembly in <paramref name="dllFileData"/> and starts the modules it declares.</summary>
    void LoadModulesFromBytes(byte[] dllFileData, FileInfo parentFile);
}
