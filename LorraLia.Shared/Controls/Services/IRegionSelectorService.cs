// The product's own shared contract (no file of the first commit holds it), written from its
// implementer in LorraLia.UI (RegionSelectorService).
using System.Drawing;
using System.Threading.Tasks;
using PoeShared.RegionSelector;

namespace LorraLia.Controls.Services;

/// <summary>
/// Selects a screen region with the auras paused meanwhile.
/// </summary>
public interface IRegionSelectorService
{
    Task<RegionSelectorResult> SelectRegion(Size minSelection);
}
