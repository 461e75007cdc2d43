// The product's own shared contract (no file of the first commit holds it): the module catalog's
// loader of module assemblies from bytes, as LorraLia.Loader's module loaders call it.
using System.IO;

namespace LorraLia.Shared.Services;

public interface IAppModuleLoader
{
    void LoadModulesFromBytes(byte[] data, FileInfo fileInfo);

    DirectoryInfo UnzipCompressedModule(string assemblyName, byte[] data);
}
