// Stand-in for the maker's PoeShared library (not served by any registry): names the folder, next
// to a settings file, that holds its backups, and keeps there a copy of the file each time it is saved.
using System.IO;

namespace PoeShared.Modularity;

public sealed class ConfigProviderBackupStrategy : IConfigProviderStrategy
{
    public ConfigProviderBackupStrategyConfig Properties { get; } = new();

    public void HandleConfigSave(FileInfo configFile)
    {
        var backupDirectory = Directory.CreateDirectory(Path.Combine(configFile.DirectoryName!, Properties.BackupDirectoryName));
        configFile.CopyTo(Path.Combine(backupDirectory.FullName, configFile.Name), true);
    }
}
