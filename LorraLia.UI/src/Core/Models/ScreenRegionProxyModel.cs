/*
 * Position model that persists a source rectangle, an offset rectangle, an anchor type and the
 * aura ids it is linked to. AnchorType and SourceBoundsAreAbsolute keep no state of their own and
 * pass straight through to the anchor and source region adapters, and AttachedWindow is read from
 * the source adapter. VisitSave and VisitLoad mirror each other over the same four properties, so
 * a value saved by one is restored by the other.
 */
using System.Windows.Input;
using LorraLia.Controls.Models;
using LorraLia.Controls.Services.Regions;
using LorraLia.OnTopReplica;
using LorraLia.Shared;
using LorraLia.Shared.Modularity;
using LorraLia.Shared.ViewModels;
using log4net;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Core.Models
{
    internal sealed class ScreenRegionProxyModel : AuraModelBase<ComplexPositionProperties>, IComplexPositionModel, IHasAttachedWindow
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ScreenRegionProxyModel));

        public ReactiveRectangle Bounds { get; }

        public ReactiveRectangle SourceBounds { get; }

        public ReactiveRectangle BoundsOffset { get; }

        public RegionAnchorType AnchorType
        {
            get => anchorRegionAdapter.AnchorType;
            set => anchorRegionAdapter.AnchorType = value;
        }

        public bool IsLinkedToSource
        {
            get => isLinkedToSource;
            // Only this class can change the link flag, and observers are notified just on an
            // actual change.
            private set => RaiseAndSetIfChanged(ref isLinkedToSource, value);
        }

        public bool SourceBoundsAreAbsolute
        {
            get => sourceRegionAdapter.RecalculateToAbsolute;
            set => sourceRegionAdapter.RecalculateToAbsolute = value;
        }

        public IWindowHandle AttachedWindow => sourceRegionAdapter.AttachedWindow;

        public ICommand ResetAnchorCommand => resetAnchorCommand;

        public ICommand ResetOffsetCommand => resetOffsetCommand;

        public IAuraListSelectorViewModel AuraListSelector => listSelector;

        protected override void VisitSave(ComplexPositionProperties output)
        {
            output.Bounds = SourceBounds.Bounds;
            output.Offset = BoundsOffset.Bounds;
            output.AnchorType = AnchorType;
            // ItemsSource must be an IAuraModel<AuraEvaluatorProperties>; otherwise the cast
            // throws after the first three values have already been written to the output.
            output.AnchorAuraIds = ((IAuraModel<AuraEvaluatorProperties>) AuraListSelector.ItemsSource).Properties.LinkedAuraIds;
        }

        protected override void VisitLoad(ComplexPositionProperties input)
        {
            SourceBounds.SetValue(input.Bounds);
            BoundsOffset.SetValue(input.Offset);
            ((IAuraModel<AuraEvaluatorProperties>) AuraListSelector.ItemsSource).Properties = AuraEvaluatorProperties.FromObsoleteAuraIds(input.AnchorAuraIds, default);
            // The anchor type is applied last, after both rectangles and the linked ids are in
            // place.
            AnchorType = input.AnchorType;
        }
        
        private readonly IAuraListSelectorViewModel listSelector;

        private readonly OffsetRegionAdapter offsetRegionAdapter;

        private readonly SourceRegionAdapter sourceRegionAdapter;

        private readonly AnchorRegionAdapter anchorRegionAdapter;

        private readonly ICommand resetAnchorCommand;

        private readonly ICommand resetOffsetCommand;

        private bool isLinkedToSource;
    }
}
