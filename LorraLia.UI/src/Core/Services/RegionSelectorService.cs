/*
 * Pauses the workspace while the user picks a screen region, then hands the selection to the
 * screen region selector and returns its result.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using LorraLia.Controls.Services;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;

namespace LorraLia.UI.Core.Services
{
    internal sealed class RegionSelectorService : DisposableReactiveObject, IRegionSelectorService
    {
        private static readonly IFluentLog Log = typeof(RegionSelectorService).PrepareLogger();

        private readonly IEyeAuraWorkspace overlayService;
        
        
        private readonly PoeShared.RegionSelector.Services.IScreenRegionSelectorService screenRegionSelectorService;
        public RegionSelectorService(IEyeAuraWorkspace overlayService, 
            PoeShared.RegionSelector.Services.IScreenRegionSelectorService screenRegionSelectorService)
        {
            this.overlayService = overlayService;
            this.screenRegionSelectorService = screenRegionSelectorService;
        }

        public async Task<PoeShared.RegionSelector.RegionSelectorResult> SelectRegion(System.Drawing.Size minSelection)
        {
            // Disposing this container when the method ends, after the awaited selection finishes
            // or throws, releases the pause, so the workspace stays paused for the whole selection
            // and resumes on every exit path.
            using var temp = new CompositeDisposable();
            overlayService.Pause().AddTo(temp);
            return await screenRegionSelectorService.SelectRegion(minSelection);
        }
    }
}
