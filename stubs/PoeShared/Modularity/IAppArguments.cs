// Stand-in for the maker's PoeShared library (not served by any registry): the program's start
// arguments and folders.
namespace PoeShared.Modularity;

public interface IAppArguments
{
    string AppDataDirectory { get; }

    bool IsDebugMode { get; }
}
