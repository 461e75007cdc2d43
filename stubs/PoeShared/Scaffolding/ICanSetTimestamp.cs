// Stand-in for the maker's PoeShared library (not served by any registry): an item whose time stamp may be set. Its members
// come with the code that calls them.
namespace PoeShared.Scaffolding;

public interface ICanSetTimestamp
{
}
