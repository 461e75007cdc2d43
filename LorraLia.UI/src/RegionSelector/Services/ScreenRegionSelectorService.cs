using System.Threading.Tasks;
using System.Windows;
using LorraLia.UI.RegionSelector.Views;
using PoeShared.Prism;
using PoeShared.RegionSelector;
using PoeShared.RegionSelector.Services;

namespace LorraLia.UI.RegionSelector.Services;

/// <summary>
/// Shows the region selector window over the desktop and gives its result once it closes (the
/// result of an Escape or of the window losing focus holds only the reason).
/// </summary>
internal sealed class ScreenRegionSelectorService : IScreenRegionSelectorService
{
    private readonly IFactory<RegionSelectorWindow> windowFactory;

    public ScreenRegionSelectorService(IFactory<RegionSelectorWindow> windowFactory)
    {
        this.windowFactory = windowFactory;
    }

    public Task<RegionSelectorResult> SelectRegion(System.Drawing.Size minSelection)
    {
        var window = windowFactory.Create();
        window.MinSelection = minSelection;
        // The window covers every screen, so the selection can start anywhere on the desktop.
        window.Left = SystemParameters.VirtualScreenLeft;
        window.Top = SystemParameters.VirtualScreenTop;
        window.Width = SystemParameters.VirtualScreenWidth;
        window.Height = SystemParameters.VirtualScreenHeight;
        window.ShowDialog();
        return Task.FromResult(window.Result);
    }
}
