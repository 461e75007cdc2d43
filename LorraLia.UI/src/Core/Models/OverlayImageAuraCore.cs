using LorraLia.Controls.Models;
using LorraLia.Shared;
using LorraLia.UI.Overlay.ViewModels;
using PoeShared.Native;
using PoeShared.Prism;

namespace LorraLia.UI.Core.Models
{
    /// <summary>
    /// The product's own code (no file of the first commit holds it): the image overlay core; the
    /// picture's bytes are saved with it, with the path of the file they came from.
    /// </summary>
    internal sealed class OverlayImageAuraCore : OverlayViewModelBase<OverlayImageCoreProperties, IImageOverlayViewModel>
    {
        private string imageFilePath;

        public OverlayImageAuraCore(
            IFactory<IImageOverlayViewModel, IOverlayWindowController> overlayImageControllerFactory,
            IFactory<IOverlayWindowController, IWindowTracker> windowTrackerFactory,
            IFactory<WindowTracker, IStringMatcher> windowMatcherFactory,
            IComplexPositionModel positionModel) : base(overlayImageControllerFactory, windowTrackerFactory, windowMatcherFactory, positionModel)
        {
        }

        public string ImageFilePath
        {
            get => imageFilePath;
            set => RaiseAndSetIfChanged(ref imageFilePath, value);
        }

        public byte[] ImageData
        {
            get => Overlay.ImageData;
            set
            {
                Overlay.ImageData = value;
                RaisePropertyChanged(nameof(ImageData));
            }
        }

        public override string Name => "Image";

        public override string Description => "Shows a picture in the overlay";

        protected override void VisitSave(OverlayImageCoreProperties properties)
        {
            CopyOverlayStateTo(properties);
            properties.ImageFilePath = ImageFilePath;
            properties.ImageData = ImageData;
        }

        protected override void VisitLoad(OverlayImageCoreProperties properties)
        {
            ApplyOverlayStateFrom(properties);
            ImageFilePath = properties.ImageFilePath;
            ImageData = properties.ImageData;
        }
    }
}
