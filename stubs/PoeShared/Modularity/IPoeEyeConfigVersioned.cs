// Stand-in for the maker's PoeShared library (not served by any registry): a settings object that
// carries the version of its stored shape.
namespace PoeShared.Modularity;

public interface IPoeEyeConfigVersioned : IPoeEyeConfig
{
    int Version { get; set; }
}
