// Stand-in for the maker's PoeShared library (not served by any registry): a settings record that
// carries the schema version it was written with.
namespace PoeShared.Modularity;

public interface IPoeEyeConfigVersioned : IPoeEyeConfig
{
    int Version { get; set; }
}
