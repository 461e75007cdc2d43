// Stand-in for the maker's PoeShared library (not served by any registry): the program's folders,
// as the start arguments give them.
namespace PoeShared.Modularity;

public interface IAppConfig
{
    string AppDataDirectory { get; }
}
