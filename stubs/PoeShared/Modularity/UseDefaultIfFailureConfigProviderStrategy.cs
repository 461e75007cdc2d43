// Stand-in for the maker's PoeShared library (not served by any registry): a settings file that
// fails to load is replaced by an empty one, so every setting starts from its default.
using System.IO;

namespace PoeShared.Modularity;

public sealed class UseDefaultIfFailureConfigProviderStrategy : IConfigProviderStrategy
{
    public void HandleConfigSave(FileInfo configFile)
    {
    }

    public bool TryHandleConfigLoadException(FileInfo configFile, out ConfigProviderFromFile.PoeEyeCombinedConfig config)
    {
        config = new ConfigProviderFromFile.PoeEyeCombinedConfig();
        return true;
    }
}
