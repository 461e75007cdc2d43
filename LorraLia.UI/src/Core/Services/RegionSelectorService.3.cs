/*
 * Wraps the screen region selector so that the aura dependencies stay paused while the user picks
 * a region.
 */
using System;
using System.Drawing;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using LorraLia.Controls.Services;
using LorraLia.Shared.Controls.HighlightOverlay;
using PoeShared.Logging;
using PoeShared.RegionSelector;
using PoeShared.RegionSelector.Services;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;

namespace LorraLia.UI.Core.Services;

internal sealed class RegionSelectorService : DisposableReactiveObject, IRegionSelectorService
{
    private readonly AuraDependencies dependencies;
    private readonly IScreenRegionSelectorService screenRegionSelectorService;
    private static readonly IFluentLog Log = typeof(RegionSelectorService).PrepareLogger();

    public RegionSelectorService(
        AuraDependencies dependencies,
        IScreenRegionSelectorService screenRegionSelectorService)
    {
        this.dependencies = dependencies;
        this.screenRegionSelectorService = screenRegionSelectorService;
    }

    public async Task<RegionSelectorResult> SelectRegion(Size minSelection)
    {
        using var groupDisposable = new CompositeDisposable();
        // groupDisposable owns the pause and is disposed when the method exits after the await, so
        // the pause is released whether the selection succeeds or throws.
        dependencies.Pause().AddTo(groupDisposable);
        
        // minSelection is passed on unchanged.
        return await screenRegionSelectorService.SelectRegion(minSelection);
    }
}
