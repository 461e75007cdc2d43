using System.Drawing;
using System.Threading.Tasks;
using LorraLia.UI.RegionSelector.Views;
using PoeShared.Prism;
using PoeShared.RegionSelector;
using PoeShared.RegionSelector.Services;

namespace LorraLia.UI.RegionSelector.Services;

/// <summary>
/// Shows the region selector window over the desktop and gives its result once it closes.
/// </summary>
internal sealed class ScreenRegionSelectorService : IScreenRegionSelectorService
{
    private readonly IFactory<RegionSelectorWindow> windowFactory;

    public ScreenRegionSelectorService(IFactory<RegionSelectorWindow> windowFactory)
    {
        this.windowFactory = windowFactory;
    }

    public Task<RegionSelectorResult> SelectRegion(Size minSelection)
    {
        var window = windowFactory.Create();
        window.MinSelection = minSelection;
        window.ShowDialog();
        return Task.FromResult(window.Result);
    }
}
