// Stand-in for the maker's PoeShared library (not served by any registry): an item that may be
// selected. Its members come with the code that calls them.
namespace PoeShared.Native;

public interface ICanBeSelected
{
}
