// Stand-in for the maker's PoeShared library (not served by any registry): an item of a path tree. Its members
// come with the code that calls them.
namespace PoeShared.Scaffolding;

public interface IHasPath
{
    string FullPath { get; }
}
