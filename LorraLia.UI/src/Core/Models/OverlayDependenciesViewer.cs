/*
 * Lets an aura show, in an overlay window, the auras it depends on. It joins the overlay machinery
 * of its base class with an aura list evaluator. A static binder keeps the overlay view model's
 * LinkedAuras pointed at the evaluator, and changes to the evaluator's settings are reported as
 * changes to this core. Saving or loading writes or reads both the shared overlay state and the
 * evaluator's properties in one properties record.
 */
using LorraLia.Controls.Models;
using LorraLia.Shared;
using LorraLia.Shared.Modularity;
using LorraLia.Shared.Scaffolding;
using LorraLia.Shared.Services;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Overlay.ViewModels;
using PoeShared.Native;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PropertyBinder;

namespace LorraLia.UI.Core.Models
{
    internal sealed class OverlayDependenciesViewer : OverlayViewModelBase<OverlayDependenciesViewerProperties, OverlayDependenciesViewerViewModel>, IHasLinkedAuras
    {
        /// <summary>
        /// One binder serves every instance: the rule is declared once in the static constructor,
        /// and each instance attaches to it in its constructor.
        /// </summary>
        private static readonly Binder<OverlayDependenciesViewer> Binder = new Binder<OverlayDependenciesViewer>();

        static OverlayDependenciesViewer()
        {
            Binder.Bind(x => x.LinkedAuras).To(x => x.Overlay.LinkedAuras);
        }

        public OverlayDependenciesViewer(
            IAuraListStateEvaluator linkedAuras,
            ISharedContext sharedContext,
            IFactory<OverlayDependenciesViewerViewModel, IOverlayWindowController> overlayWindowControllerFactory,
            IFactory<IOverlayWindowController, IWindowTracker> windowTrackerFactory,
            IFactory<WindowTracker, IStringMatcher> stringMatcherFactory,
            IComplexPositionModel overlayPosition) : base(overlayWindowControllerFactory, windowTrackerFactory, stringMatcherFactory, overlayPosition)
        {
            // The aura that holds this core gives the evaluator its context; added to Anchors, it is
            // disposed with the core.
            LinkedAuras = linkedAuras.AddTo(Anchors);
            // Changes to the evaluator's properties are raised as changes of this core's
            // properties.
            RaisePropertiesWhen<AuraEvaluatorProperties>(linkedAuras);
            // Attached last: the base constructor has already created Overlay and LinkedAuras is
            // now set, so both ends of the binding exist when it attaches.
            Binder.Attach(this).AddTo(Anchors);
        }

        public IAuraListStateEvaluator LinkedAuras { get; }

        public override string Name => "Dependencies Viewer";

        public override string Description => "Shows the auras that this aura depends on";

        protected override void VisitSave(OverlayDependenciesViewerProperties properties)
        {
            CopyOverlayStateTo(properties);
            properties.EvaluatorProperties = LinkedAuras.Properties;
        }

        protected override void VisitLoad(OverlayDependenciesViewerProperties properties)
        {
            ApplyOverlayStateFrom(properties);
            // The record's evaluator properties are handed to the evaluator as they are, and
            // VisitSave reads them back through the same property.
            LinkedAuras.Properties = properties.EvaluatorProperties;
        }
    }
}
