/*
 * Models an aura's position as reactive rectangles for source bounds, offset and resulting bounds,
 * plus an anchor type. The anchor type and the absolute-coordinates flag are stored in region
 * adapter fields, not here. VisitSave copies source bounds, offset, anchor type and linked aura
 * ids into a ComplexPositionProperties object, and VisitLoad applies them back. IsLinkedToSource
 * is derived from a linked-aura count. Private helpers reset the anchor or the offset.
 */
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Input;
using DynamicData.Binding;
using LorraLia.Controls.Models;
using LorraLia.Controls.Services.Regions;
using LorraLia.OnTopReplica;
using LorraLia.Shared;
using LorraLia.Shared.Modularity;
using LorraLia.Shared.Services;
using LorraLia.Shared.ViewModels;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Native;
using PoeShared.WindowSeekers;
using JetBrains.Annotations;
using log4net;
using PoeShared.Scaffolding;
using ReactiveUI;
using Unity;

namespace LorraLia.UI.Core.Models
{
    internal sealed class ComplexPositionModel : AuraModelBase<ComplexPositionProperties>, IComplexPositionModel, IHasAttachedWindow
    {
        private static readonly IFluentLog Log = typeof(ComplexPositionModel).PrepareLogger();

        private readonly OffsetRegionAdapter region;
        private readonly SourceRegionAdapter sourceRegion;
        private readonly AnchorRegionAdapter anchorRegion;
        private bool isLinkedToSource;
        
        public ReactiveRectangle Bounds { get; }
        public ReactiveRectangle SourceBounds { get; }
        public ReactiveRectangle BoundsOffset { get; }

        /// <summary>
        /// No backing field: reads and writes go straight to anchorRegion, so the adapter holds the
        /// current anchor type.
        /// </summary>
        public RegionAnchorType AnchorType
        {
            get => anchorRegion.AnchorType;
            set => anchorRegion.AnchorType = value;
        }

        public bool IsLinkedToSource
        {
            get => isLinkedToSource;
            private set => RaiseAndSetIfChanged(ref isLinkedToSource, value);
        }
        
        /// <summary>
        /// Also delegated: the flag lives in sourceRegion as RecalculateToAbsolute.
        /// </summary>
        public bool SourceBoundsAreAbsolute
        {
            get => sourceRegion.RecalculateToAbsolute;
            set => sourceRegion.RecalculateToAbsolute = value;
        }
        
        public ICommand ResetAnchorCommand { get; }
        
        public ICommand ResetOffsetCommand { get; }

        public IAuraListSelectorViewModel AuraListSelector { get; }

        protected override void VisitSave(ComplexPositionProperties source)
        {
            source.Bounds = SourceBounds.Bounds;
            source.Offset = BoundsOffset.Bounds;
            source.AnchorType = AnchorType;
            // ToArray takes a snapshot of the ids, so later edits in the selector do not change
            // the saved properties.
            source.AnchorAuraIds = AuraListSelector.ItemsSource.Properties.LinkedAuraIds.ToArray();
        }

        protected override void VisitLoad(ComplexPositionProperties source)
        {
            SourceBounds.SetValue(source.Bounds);
            BoundsOffset.SetValue(source.Offset);
            // Stored ids are turned into evaluator properties using the And operation mode, and
            // these replace the selector's whole Properties object.
            AuraListSelector.ItemsSource.Properties = AuraEvaluatorProperties.FromObsoleteAuraIds(source.AnchorAuraIds, AuraEvaluatorOperationMode.And);
            AnchorType = source.AnchorType;
        }

        public IWindowHandle AttachedWindow => sourceRegion.AttachedWindow;

        /// <summary>
        /// The flag only tracks whether any aura is linked: a count of 0 gives false, and 1 or 3
        /// both give true.
        /// </summary>
        private void WhenLinkedAurasChanged(int count)
        {
            IsLinkedToSource = count > 0;
        }

        /// <summary>
        /// Clears the anchor by setting it to None, which goes through the anchorRegion adapter.
        /// </summary>
        private void AnchorCenterTo()
        {
            AnchorType = RegionAnchorType.None;
        }
        
        /// <summary>
        /// Resets only the offset rectangle; SourceBounds is left unchanged.
        /// </summary>
        private void ResetOffsetTo()
        {
            BoundsOffset.Reset();
        }
    }
}
