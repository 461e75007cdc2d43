/*
 * Moves a text overlay's state between the inherited Overlay view model and an
 * OverlayTextCoreProperties record, through the save and load hooks of OverlayViewModelBase.
 * Saving copies the shared overlay state first and then the content, font colour and font size.
 * Loading applies the shared state first and then sets the font colour, font size and content back
 * on the view model. Name and Description return the fixed strings held in the two fields.
 */
using LorraLia.Controls.Models;
using LorraLia.Shared;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Overlay.ViewModels;
using PoeShared.Native;
using PoeShared.Prism;

namespace LorraLia.UI.Core.Models
{
    internal sealed class TextOverlayPropertiesVisitor : OverlayViewModelBase<OverlayTextCoreProperties, ITextOverlayViewModel>
    {
        private readonly string nameLoc = "$Overlays_Text_Name";
        private readonly string descriptionLoc = "$Overlays_Text_Description";

        public TextOverlayPropertiesVisitor(
            ISharedContext sharedContext,
            IFactory<ITextOverlayViewModel, IOverlayWindowController> overlayTextControllerFactory,
            IFactory<IOverlayWindowController, IWindowTracker> windowTrackerFactory,
            IFactory<WindowTracker, IStringMatcher> windowMatcherFactory,
            IComplexPositionModel positionModel) : base(overlayTextControllerFactory, windowTrackerFactory, windowMatcherFactory, positionModel)
        {
        }

        /// <summary>
        /// The record's Text is filled from the view model's Content, so the two names refer to the
        /// same value.
        /// </summary>
        protected override void VisitSave(OverlayTextCoreProperties overlay)
        {
            CopyOverlayStateTo(overlay);
            overlay.Text = Overlay.Content;
            overlay.FontColor = Overlay.FontColor;
            overlay.FontSize = Overlay.FontSize;
        }

        /// <summary>
        /// Content is assigned last, after the shared state and both font values have been applied.
        /// </summary>
        protected override void VisitLoad(OverlayTextCoreProperties overlay)
        {
            ApplyOverlayStateFrom(overlay);
            Overlay.FontColor = overlay.FontColor;
            Overlay.FontSize = overlay.FontSize;
            Overlay.Content = overlay.Text;
        }        

        public override string Name => nameLoc;
        public override string Description => descriptionLoc;

        public override string ToString()
        {
            // Overlay may be null here, and the null-conditional then leaves the text part empty
            // instead of throwing.
            return $"OverlayTextTracker, text: {Overlay?.Content}";
        }
    }
}
