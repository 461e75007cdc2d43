// Stand-in for the maker's PoeShared library (not served by any registry): copies every settings
// object of one config provider into another.
namespace PoeShared.Modularity;

public sealed class ConfigMigrator
{
    public void Migrate(IConfigProvider source, IConfigProvider target)
    {
        foreach (var config in source.Configs.Values)
        {
            target.Save(config);
        }
    }
}
