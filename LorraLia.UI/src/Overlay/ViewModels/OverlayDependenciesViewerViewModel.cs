using LorraLia.Shared.Services;

namespace LorraLia.UI.Overlay.ViewModels;

/// <summary>
/// The product's own code (no file of the first commit holds it): an overlay that lists the auras
/// an aura depends on, with their states.
/// </summary>
internal sealed class OverlayDependenciesViewerViewModel : EyeOverlayViewModel
{
    private IAuraListStateEvaluator linkedAuras;

    public OverlayDependenciesViewerViewModel(IOverlayWindowController overlayWindowController) : base(overlayWindowController)
    {
    }

    public IAuraListStateEvaluator LinkedAuras
    {
        get => linkedAuras;
        set => RaiseAndSetIfChanged(ref linkedAuras, value);
    }
}
