using System;
using System.Reactive.Linq;
using LorraLia.Controls.Models;
using LorraLia.UI.Overlay.ViewModels;
using PoeShared.Native;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using ReactiveUI;

namespace LorraLia.UI.Core.Models
{
    /// <summary>
    /// The product's own code (no file of the first commit holds it): the window replica core; its
    /// overlay draws the source region of the window its position is attached to. Its settings are
    /// the overlay settings alone (VersionedOverlayProperties).
    /// </summary>
    internal sealed class OverlayReplicaCoreModel : OverlayViewModelBase<VersionedOverlayProperties, IReplicaOverlayViewModel>
    {
        public OverlayReplicaCoreModel(
            IFactory<IReplicaOverlayViewModel, IOverlayWindowController> overlayReplicaControllerFactory,
            IFactory<IOverlayWindowController, IWindowTracker> windowTrackerFactory,
            IFactory<WindowTracker, IStringMatcher> windowMatcherFactory,
            IComplexPositionModel positionModel) : base(overlayReplicaControllerFactory, windowTrackerFactory, windowMatcherFactory, positionModel)
        {
            positionModel.SourceBounds.WhenAnyValue(x => x.Bounds).Subscribe(x => Overlay.SourceRegion = x).AddTo(Anchors);
        }

        public override string Name => "Window Replica";

        public override string Description => "Shows a region of the attached window in the overlay";

        protected override void VisitSave(VersionedOverlayProperties properties)
        {
            CopyOverlayStateTo(properties);
        }

        protected override void VisitLoad(VersionedOverlayProperties properties)
        {
            ApplyOverlayStateFrom(properties);
            Overlay.AttachedWindow = OverlayPosition.AttachedWindow;
        }
    }
}
