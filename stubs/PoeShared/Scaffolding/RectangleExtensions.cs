// Stand-in for the maker's PoeShared library (not served by any registry): rectangle helpers.
using System.Drawing;

namespace PoeShared.Scaffolding;

public static class RectangleExtensions
{
    public static bool IsNotEmpty(this Rectangle rectangle) => !rectangle.IsEmpty;
}
