// Stand-in for the maker's PoeShared library (not served by any registry): something with bounds on the screen. Its members
// come with the code that calls them.
namespace PoeShared.Native;

public interface IHasBounds
{
    System.Drawing.Rectangle? Bounds { get; }
}
