/*
 * Holds a pause on the shared context for as long as a native screen region selection is running.
 * The pause is taken before the selector is awaited. It is released when the method exits. The
 * selector's result is returned unchanged.
 */
using System.Drawing;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using LorraLia.Controls.Services;
using PoeShared.Logging;
using PoeShared.RegionSelector;
using PoeShared.RegionSelector.Services;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;

namespace LorraLia.UI.Core.Services;

internal sealed class RegionSelectorService : DisposableReactiveObject, IRegionSelectorService
{
    private static readonly IFluentLog Log = typeof(RegionSelectorService).PrepareLogger();

    private readonly SharedContextService pauseService;
    private readonly IScreenRegionSelectorService selectorService;

    public RegionSelectorService(SharedContextService pauseService, IScreenRegionSelectorService selectorService)
    {
        this.pauseService = pauseService;
        this.selectorService = selectorService;
    }

    public async Task<RegionSelectorResult> SelectRegion(Size minSelection)
    {
        // The composite lives until the method returns after the await, so the pause handle is
        // disposed only once selection completes or throws. Disposing it earlier would lift the
        // pause mid-selection.
        using var anchors = new CompositeDisposable();
        ((IPauseController)pauseService).Pause().AddTo(anchors);
        var nativeSelectionResult = await selectorService.SelectRegion(minSelection);
        return nativeSelectionResult;
    }
}
