// Stand-in for the maker's PoeShared library (not served by any registry): the settings of
// ConfigProviderBackupStrategy.
namespace PoeShared.Modularity;

public sealed class ConfigProviderBackupStrategyConfig
{
    public string BackupDirectoryName { get; set; } = "backup";
}
