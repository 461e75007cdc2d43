/*
 * Maps positioning settings between stored properties and live reactive state: a source rectangle,
 * an offset rectangle, an anchor type and a list of linked aura ids. VisitSave writes that state
 * into a properties object and VisitLoad reads it back. Both reach the ids through the evaluator
 * model exposed by AuraListSelector.ItemsSource. The anchor type and the absolute-bounds flag are
 * not kept in fields here but forwarded to the anchor and source adapters.
 */
using System.Linq;
using System.Windows.Input;
using LorraLia.Controls.Models;
using LorraLia.Controls.Services.Regions;
using LorraLia.OnTopReplica;
using LorraLia.Shared;
using LorraLia.Shared.Modularity;
using LorraLia.Shared.Services;
using LorraLia.Shared.ViewModels;
using PoeShared.Logging;
using PoeShared.Native;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Core.Models
{
    internal sealed class ComplexPositionModel : AuraModelBase<ComplexPositionProperties>, IComplexPositionModel
    {
        private static readonly IFluentLog Log = typeof(ComplexPositionModel).PrepareLogger();
        private readonly OffsetRegionAdapter offsetAdapter;
        private readonly SourceRegionAdapter sourceAdapter;
        private readonly AnchorRegionAdapter anchorAdapter;

        private bool isLinkedToSource;
        private readonly ReactiveRectangle bounds;
        private readonly ReactiveRectangle sourceBounds;
        private readonly ReactiveRectangle boundsOffset;

        public ReactiveRectangle Bounds => bounds;

        public ReactiveRectangle SourceBounds => sourceBounds;

        public ReactiveRectangle BoundsOffset => boundsOffset;

        public RegionAnchorType AnchorType
        {
            get => anchorAdapter.AnchorType;
            set => anchorAdapter.AnchorType = value;
        }

        public bool IsLinkedToSource
        {
            get => isLinkedToSource;
            private set => RaiseAndSetIfChanged(ref isLinkedToSource, value);
        }

        public bool SourceBoundsAreAbsolute
        {
            get => sourceAdapter.RecalculateToAbsolute;
            set => sourceAdapter.RecalculateToAbsolute = value;
        }

        public ICommand ResetAnchorCommand { get; }

        public ICommand ResetOffsetCommand { get; }
        
        public IAuraListSelectorViewModel AuraListSelector { get; }

        protected override void VisitSave(ComplexPositionProperties properties)
        {
            // The saved Bounds is the source rectangle, not the Bounds property of this model.
            properties.Bounds = SourceBounds.Bounds;
            properties.Offset = BoundsOffset.Bounds;
            properties.AnchorType = AnchorType;
            // ItemsSource must be an IAuraModel of AuraEvaluatorProperties or the cast throws; the
            // ids are copied into a new array.
            properties.AnchorAuraIds = ((IAuraModel<AuraEvaluatorProperties>)AuraListSelector.ItemsSource).Properties.LinkedAuraIds.ToArray();
        }

        protected override void VisitLoad(ComplexPositionProperties properties)
        {
            // Restores in this order: the source rectangle, then the offset, then evaluator
            // properties rebuilt from the stored ids in Any mode, replacing the existing ones, and
            // finally the anchor type.
            SourceBounds.SetValue(properties.Bounds);
            BoundsOffset.SetValue(properties.Offset);
            ((IAuraModel<AuraEvaluatorProperties>)AuraListSelector.ItemsSource).Properties = AuraEvaluatorProperties.FromObsoleteAuraIds(properties.AnchorAuraIds, AuraEvaluatorOperationMode.Any);
            AnchorType = properties.AnchorType;
        }

        public IWindowHandle AttachedWindow => sourceAdapter.AttachedWindow;

        private void LinkedAuraIdsChanged(int count)
        {
            // For example, a count of 3 sets it to true and a count of 0 sets it to false.
            IsLinkedToSource = count > 0;
        }
        
        private void DoResetAnchor()
        {
            // Resetting goes through the property, so the value lands in anchorAdapter.
            AnchorType = RegionAnchorType.TopLeft;
        }

        private void DoResetOffset()
        {
            BoundsOffset.Reset();
        }
    }
}
