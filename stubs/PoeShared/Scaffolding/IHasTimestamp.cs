// Stand-in for the maker's PoeShared library (not served by any registry): an item with a time stamp. Its members
// come with the code that calls them.
namespace PoeShared.Scaffolding;

public interface IHasTimestamp
{
}
