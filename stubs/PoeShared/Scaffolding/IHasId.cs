// Stand-in for the maker's PoeShared library (not served by any registry): an item with an id. Its members
// come with the code that calls them: its id.
namespace PoeShared.Scaffolding;

public interface IHasId
{
    string Id { get; }
}
