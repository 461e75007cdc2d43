/*
 * Keeps an overlay's position as three parts, a source region, an offset rectangle and an anchor
 * type, and combines them into live Bounds. The offset adapter reads the source and anchor
 * adapters and its region is pushed into bounds, so Bounds is derived and not saved. The Skip(1)
 * on each watched value drops the value emitted on subscribe, so building the model raises no
 * Properties change. VisitSave and VisitLoad copy the three parts and the linked aura ids to and
 * from ComplexPositionProperties. Every adapter, rectangle and subscription goes to Anchors and is
 * disposed with the model.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Input;
using LorraLia.Controls.Models;
using LorraLia.Controls.Services.Regions;
using PoeShared.Bindings;
using LorraLia.OnTopReplica;
using LorraLia.Shared;
using LorraLia.Shared.Modularity;
using LorraLia.Shared.Services;
using PoeShared.Native;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using ReactiveUI;

namespace LorraLia.UI.Core.Models
{
    internal sealed class ComplexPositionModel : AuraModelBase<ComplexPositionProperties>, IComplexPositionModel
    {
        private readonly OffsetRegionAdapter offsetAdapter;
        private readonly SourceRegionAdapter sourceAdapter;
        private readonly AnchorRegionAdapter anchorAdapter;
        private readonly IAuraListStateEvaluator linkedAuras;
        private readonly ReactiveRectangle bounds;
        private readonly ReactiveRectangle sourceBounds;
        private readonly ReactiveRectangle boundsOffset;
        private bool isLinkedToSource;
        private readonly ICommand resetAnchorCommand;
        private readonly ICommand resetOffsetCommand;
        private readonly ICommand resetOffsetLocationCommand;
        private readonly ICommand resetOffsetSizeCommand;

        public ComplexPositionModel(IAuraListStateEvaluator linkedAuras)
        {
            // The evaluator passed in is added to Anchors, so this model disposes it along with
            // itself.
            this.linkedAuras = linkedAuras.AddTo(Anchors);
            bounds = new ReactiveRectangle().AddTo(Anchors);
            sourceBounds = new ReactiveRectangle().AddTo(Anchors);
            boundsOffset = new ReactiveRectangle().AddTo(Anchors);
            sourceAdapter = new SourceRegionAdapter(sourceBounds).AddTo(Anchors);
            anchorAdapter = new AnchorRegionAdapter().AddTo(Anchors);
            // Built after the source and anchor adapters because it takes both, along with the
            // offset rectangle it applies.
            offsetAdapter = new OffsetRegionAdapter(sourceAdapter, anchorAdapter, boundsOffset).AddTo(Anchors);
            // The overlay's bounds: the source region with the offset laid on it as the anchor says.
            offsetAdapter.WhenAnyValue(x => x.Region).Subscribe(bounds.SetValue).AddTo(Anchors);
            // IsLinkedToSource follows the evaluator's count: a count of 2 sets it to true and a
            // count of 0 sets it back to false.
            linkedAuras.WhenAnyValue(x => x.Count).Subscribe(UpdateLinkedState).AddTo(Anchors);
            resetAnchorCommand = CommandWrapper.Create(ResetAnchorCommandHandler);
            resetOffsetCommand = CommandWrapper.Create(ResetOffsetCommandHandler);
            resetOffsetLocationCommand = CommandWrapper.Create(ResetOffsetLocationCommandHandler);
            resetOffsetSizeCommand = CommandWrapper.Create(ResetOffsetSizeCommandHandler);
            // Any change of the source, the offset, the anchor or the linked auras is a change of the
            // saved position.
            Observable.Merge(
                    sourceBounds.WhenAnyValue(x => x.Bounds).Skip(1).Select(_ => 0),
                    boundsOffset.WhenAnyValue(x => x.Bounds).Skip(1).Select(_ => 0),
                    anchorAdapter.WhenAnyValue(x => x.AnchorType).Skip(1).Select(_ => 0))
                .Subscribe(_ => RaisePropertyChanged(nameof(Properties)))
                .AddTo(Anchors);
            RaisePropertiesWhen(linkedAuras);
        }

        public IAuraListStateEvaluator LinkedAuras => linkedAuras;
        /// <summary>
        /// Fed by the offset adapter's Region, so a value written here directly is replaced at that
        /// region's next change.
        /// </summary>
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
            set
            {
                // Returning early keeps an unchanged value from raising a change notification.
                if (SourceBoundsAreAbsolute == value)
                {
                    return;
                }

                sourceAdapter.RecalculateToAbsolute = value;
                RaisePropertyChanged(nameof(SourceBoundsAreAbsolute));
            }
        }

        public ICommand ResetAnchorCommand => resetAnchorCommand;

        public ICommand ResetOffsetCommand => resetOffsetCommand;

        public ICommand ResetOffsetLocationCommand => resetOffsetLocationCommand;

        public ICommand ResetOffsetSizeCommand => resetOffsetSizeCommand;

        public IWindowHandle AttachedWindow => sourceAdapter.AttachedWindow;

        protected override void VisitSave(ComplexPositionProperties properties)
        {
            // The source region and the offset are saved apart, and Bounds is rebuilt from them
            // through the adapters after load.
            properties.Bounds = SourceBounds.Bounds;
            properties.Offset = BoundsOffset.Bounds;
            properties.AnchorType = AnchorType;
            // Only the linked aura ids are saved, so any other evaluator setting is not persisted here.
            properties.AnchorAuraIds = LinkedAuras.Properties.LinkedAuraIds.ToArray();
        }

        protected override void VisitLoad(ComplexPositionProperties properties)
        {
            SourceBounds.SetValue(properties.Bounds);
            BoundsOffset.SetValue(properties.Offset);
            // The stored id array is turned back into evaluator properties in Any mode, the
            // counterpart of the ids taken in VisitSave.
            LinkedAuras.Properties = AuraEvaluatorProperties.FromObsoleteAuraIds(properties.AnchorAuraIds, AuraEvaluatorOperationMode.Any);
            AnchorType = properties.AnchorType;
        }

        void UpdateLinkedState(int evaluatedAurasCount)
        {
            IsLinkedToSource = evaluatedAurasCount > 0;
        }

        void ResetAnchorCommandHandler()
        {
            // LeftTop is the anchor value this command restores.
            AnchorType = RegionAnchorType.LeftTop;
        }

        void ResetOffsetCommandHandler()
        {
            // Resets the whole offset rectangle, where the two handlers below each clear only one
            // half of it.
            BoundsOffset.Reset();
        }
        
        /// <summary>
        /// Keeps the offset size: an offset of (10, 20, 30, 40) becomes (0, 0, 30, 40).
        /// </summary>
        void ResetOffsetLocationCommandHandler()
        {
            BoundsOffset.Location = new System.Drawing.Point(0, 0);
        }
        
        /// <summary>
        /// Keeps the offset location: an offset of (10, 20, 30, 40) becomes (10, 20, 0, 0).
        /// </summary>
        void ResetOffsetSizeCommandHandler()
        {
            BoundsOffset.Size = new System.Drawing.Size(0, 0);
        }
    }
}
