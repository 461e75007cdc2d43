// Stand-in for the maker's PoeShared library (not served by any registry): the object comparer
// the folder sync's merger is given; no caller asks it anything yet.
namespace PoeShared.Services;

public sealed class ComparisonService : IComparisonService
{
}
