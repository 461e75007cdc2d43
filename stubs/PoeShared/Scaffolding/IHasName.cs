// Stand-in for the maker's PoeShared library (not served by any registry): a named item. Its members
// come with the code that calls them.
namespace PoeShared.Scaffolding;

public interface IHasName
{
}
