// Stand-in for the maker's PoeShared library (not served by any registry): the outcome of a screen
// region selection: the window under it, the selection relative to that window's client area and
// on the screen, and the reason it ended.
using System.Drawing;
using PoeShared.Native;

namespace PoeShared.RegionSelector;

public sealed record RegionSelectorResult
{
    public string Reason { get; init; }

    public Rectangle Selection { get; init; }

    public Rectangle AbsoluteSelection { get; init; }

    public IWindowHandle Window { get; init; }

    public bool IsValid => Window != null && Selection.Width > 0 && Selection.Height > 0;
}
