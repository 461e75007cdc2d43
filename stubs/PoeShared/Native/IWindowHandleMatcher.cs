// Stand-in for the maker's PoeShared library (not served by any registry): tells whether a window
// is one of those it looks for.
namespace PoeShared.Native;

public interface IWindowHandleMatcher
{
    bool IsMatch(IWindowHandle window);
}
