// Stand-in for the maker's PoeShared library (not served by any registry): marks a settings
// record that a config provider stores.
namespace PoeShared.Modularity;

public interface IPoeEyeConfig
{
}
