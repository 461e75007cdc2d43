// Stand-in for the maker's PoeShared library (not served by any registry): what a settings file
// provider asks when it has saved a file and when a file fails to load. A strategy that does not
// handle load failures leaves the second member as it is here: no config, failure reported.
using System.IO;

namespace PoeShared.Modularity;

public interface IConfigProviderStrategy
{
    void HandleConfigSave(FileInfo configFile);

    bool TryHandleConfigLoadException(FileInfo configFile, out ConfigProviderFromFile.PoeEyeCombinedConfig config)
    {
        config = null;
        return false;
    }
}
