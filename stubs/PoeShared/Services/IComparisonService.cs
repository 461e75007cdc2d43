// Stand-in for the maker's PoeShared library (not served by any registry): compares two objects
// member by member. Its members come with the code that calls them.
namespace PoeShared.Services;

public interface IComparisonService
{
}
