// Stand-in for the maker's PoeShared library (not served by any registry): holds the current
// settings record of one type.
namespace PoeShared.Modularity;

public interface IConfigProvider<TConfig> where TConfig : IPoeEyeConfig
{
    TConfig ActualConfig { get; }
}
