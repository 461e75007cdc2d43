// Stand-in for the maker's PoeShared library (not served by any registry): names the folder, next
// to a settings file, that holds its backups.
using System.IO;

namespace PoeShared.Modularity;

public sealed class ConfigProviderBackupStrategy : IConfigProviderStrategy
{
    public ConfigProviderBackupStrategyConfig Properties { get; } = new();

    public void HandleConfigSave(FileInfo configFile)
    {
    }
}
