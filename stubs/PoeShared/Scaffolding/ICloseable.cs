// Stand-in for the maker's PoeShared library (not served by any registry): something that can be closed. Its members
// come with the code that calls them.
namespace PoeShared.Scaffolding;

public interface ICloseable
{
}
