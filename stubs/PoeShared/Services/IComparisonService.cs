// Stand-in for the maker's PoeShared library (not served by any registry): tells whether two
// values hold the same data.
namespace PoeShared.Services;

public interface IComparisonService
{
    ComparisonResult Compare(object first, object second);
}
