// Stand-in for the maker's PoeShared library (not served by any registry): a text pattern of a
// window match; its callers here only create empty ones.
namespace PoeShared.Modularity;

public sealed class StringMatch
{
}
