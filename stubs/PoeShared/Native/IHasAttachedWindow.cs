// Stand-in for the maker's PoeShared library (not served by any registry): something attached to a window. Its members
// come with the code that calls them.
namespace PoeShared.Native;

public interface IHasAttachedWindow
{
    IWindowHandle AttachedWindow { get; }
}
