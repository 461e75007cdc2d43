/*
 * Base for aura cores that show a view model in an overlay window placed by a position model. The
 * constructor chains three factories. A string matcher built from the position's attached window
 * title becomes a window tracker, the tracker becomes an overlay window controller, and the
 * controller becomes the view model stored as Overlay. It then keeps the overlay's bounds and the
 * position model in step in both directions. Derived cores call CopyOverlayStateTo when saving and
 * ApplyOverlayStateFrom when loading, and everything created here is added to Anchors so it is
 * disposed with the core.
 */
using System;
using System.Reactive.Linq;
using Newtonsoft.Json;
using LorraLia.Controls.Models;
using LorraLia.Shared;
using LorraLia.Shared.Modularity;
using LorraLia.Shared.Services;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Core.ViewModels;
using LorraLia.UI.Overlay.ViewModels;
using Force.DeepCloner;
using JetBrains.Annotations;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Native;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PropertyBinder;
using ReactiveUI;

namespace LorraLia.UI.Core.Models
{
    internal abstract class OverlayViewModelBase<T, TViewModel> : AuraCoreModelBase<T>, IOverlayAuraCore
        where T : class, IOverlayCoreProperties, new()
        where TViewModel : class, IEyeOverlayViewModel
    {
        private static readonly IFluentLog Log = typeof(OverlayViewModelBase<T, TViewModel>).PrepareLogger();

        private readonly IFactory<TViewModel, IOverlayWindowController> overlayWindowControllerFactory;
        private readonly IFactory<IOverlayWindowController, IWindowTracker> windowTrackerFactory;
        private readonly IFactory<WindowTracker, IStringMatcher> stringMatcherFactory;
        /// <summary>
        /// Kept so that IsActive can switch the overlay window on and off.
        /// </summary>
        private readonly IOverlayWindowController overlayWindowController;

        public OverlayViewModelBase(
            [NotNull] IFactory<TViewModel, IOverlayWindowController> overlayWindowControllerFactory,
            [NotNull] IFactory<IOverlayWindowController, IWindowTracker> windowTrackerFactory,
            [NotNull] IFactory<WindowTracker, IStringMatcher> stringMatcherFactory,
            [NotNull] IComplexPositionModel overlayPosition)
        {
            this.overlayWindowControllerFactory = overlayWindowControllerFactory;
            this.windowTrackerFactory = windowTrackerFactory;
            this.stringMatcherFactory = stringMatcherFactory;
            OverlayPosition = overlayPosition.AddTo(Anchors);
            // The window tracker follows the window the position is attached to (any window while it
            // is attached to none); the overlay stands where the position puts it.
            var windowTracker = stringMatcherFactory.Create(new StringMatcher(title => overlayPosition.AttachedWindow == null || overlayPosition.AttachedWindow.Title == title));
            overlayWindowController = windowTrackerFactory.Create(windowTracker).AddTo(Anchors);
            base.Overlay = overlayWindowControllerFactory.Create(overlayWindowController).AddTo(Anchors);
            // Position to overlay: every change of the position's computed bounds is written to
            // the overlay.
            overlayPosition.Bounds.WhenAnyValue(x => x.Bounds).Subscribe(x => Overlay.Bounds = x).AddTo(Anchors);
            // Bounds the user gave the overlay (moved or resized on the screen) move and size the source
            // region by as much, so the position keeps them.
            Overlay.WhenAnyValue(x => x.Bounds)
                .Where(x => x != overlayPosition.Bounds.Bounds)
                .Subscribe(x =>
                {
                    var (current, source) = (overlayPosition.Bounds.Bounds, overlayPosition.SourceBounds.Bounds);
                    // Each edge moves by the overlay's change from the current bounds. Example:
                    // current (100,100,50,50), overlay now (110,90,60,50), source (0,0,200,200)
                    // gives source (10,-10,210,200).
                    overlayPosition.SourceBounds.Bounds = new System.Drawing.Rectangle(source.X + x.X - current.X, source.Y + x.Y - current.Y, source.Width + x.Width - current.Width, source.Height + x.Height - current.Height);
                })
                .AddTo(Anchors);
            // A change of the position is a change of this core's settings.
            RaisePropertiesWhen(overlayPosition);
        }

        /// <summary>
        /// Set by the aura that holds this core: the overlay's window is on the screen while the
        /// aura is active.
        /// </summary>
        public bool IsActive
        {
            get => overlayWindowController.IsEnabled;
            set => overlayWindowController.IsEnabled = value;
        }
        
        /// <summary>
        /// Hides the base Overlay with the typed view model; the constructor stored one made by the
        /// TViewModel factory, so the cast finds it.
        /// </summary>
        public new TViewModel Overlay => base.Overlay as TViewModel;
        
        public IComplexPositionModel OverlayPosition { get; }

        protected void CopyOverlayStateTo([NotNull] IOverlayCoreProperties properties)
        {
            properties.IsClickThrough = Overlay.IsClickThrough;
            properties.ThumbnailOpacity = Overlay.ThumbnailOpacity;
            properties.MaintainAspectRatio = Overlay.MaintainAspectRatio;
            properties.BorderColor = Overlay.BorderColor;
            properties.BackgroundColor = Overlay.BackgroundColor;
            properties.BorderThickness = Overlay.BorderThickness;
            // Only the position's properties are saved; the obsolete OverlayBounds is not written
            // here.
            properties.OverlayPosition = OverlayPosition.Properties;
        }

        protected void ApplyOverlayStateFrom([NotNull] IOverlayCoreProperties properties)
        {
            Overlay.ThumbnailOpacity = properties.ThumbnailOpacity;
            Overlay.IsClickThrough = properties.IsClickThrough;
            Overlay.MaintainAspectRatio = properties.MaintainAspectRatio;
            Overlay.BorderColor = properties.BorderColor;
            Overlay.BorderThickness = properties.BorderThickness;
            Overlay.BackgroundColor = properties.BackgroundColor;
            #pragma warning disable CS0618
            // Older saved settings kept the bounds in OverlayBounds, and a value there wins. The
            // saved position, or a default one when none was saved, is deep-cloned so the loaded
            // record is left unchanged, gets these Bounds, and is applied; the saved
            // OverlayPosition is then not applied on its own.
            if (properties.OverlayBounds.IsNotEmpty())
            {
                Log.Debug($"[EyeOverlay.{this}] Found value in deprecated 'Bounds' property, applying to {nameof(OverlayPosition)} property: {nameof(properties.OverlayBounds)}: {properties.OverlayBounds}");
                var complexProperties = properties.OverlayPosition?.DeepClone() ?? new ComplexPositionProperties();
                complexProperties.Bounds = properties.OverlayBounds;
                OverlayPosition.Properties = complexProperties;
                return;
            }
            #pragma warning restore CS0618
            
            // Without legacy bounds, the saved position is applied as it is.
            OverlayPosition.Properties = properties.OverlayPosition;
        }

        private void OnMouseThroughTrackerIsMouseOverChanged(bool isMouseOver)
        {
            Overlay.IsClickThrough = !isMouseOver;
            Overlay.MaintainAspectRatio = false;
            if (!Overlay.IsLocked && Overlay.LockWindowCommand.CanExecute(null))
            {
                Overlay.LockWindowCommand.Execute(null);
            }
        }
    }
}
