// Stand-in for the maker's PoeShared library (not served by any registry): lets the user drag a
// region on the screen (a Windows desktop interaction); nothing implements it here.
using System.Drawing;
using System.Threading.Tasks;

namespace PoeShared.RegionSelector.Services;

public interface IScreenRegionSelectorService
{
    Task<RegionSelectorResult> SelectRegion(Size minSelection);
}
