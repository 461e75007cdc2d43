/*
 * Base view model for editors of window capture triggers. It offers commands to select or reset
 * the region and to save the preview. On its own timer it converts the trigger's WindowImage and
 * TechnicalImage into WPF bitmaps, renting each holder during the conversion and giving the rent
 * back afterwards.
 */
using System;
using System.Drawing;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DynamicData.Kernel;
using LorraLia.Controls.Services;
using LorraLia.Controls.ViewModels;
using LorraLia.OpenCVAuras.Services;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using PoeShared.Native;
using PoeShared.Scaffolding;
using ReactiveUI;
using PoeShared.Scaffolding.WPF;
using LorraLia.OpenCVAuras.Native;
using LorraLia.OpenCVAuras.Scaffolding;
using WindowsClipboard = System.Windows.Clipboard;
using Rectangle = System.Drawing.Rectangle;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace LorraLia.OpenCVAuras.Triggers.WindowCapture
{
    internal abstract class WindowCaptureTriggerEditorBase<TAuraModel, TAuraProperties> 
        : AuraPropertiesEditorBase<TAuraModel>
        where TAuraModel : WindowCaptureTriggerBase<TAuraProperties>
        where TAuraProperties : WindowCaptureTriggerProperties, new()
    {
        /// <summary>
        /// The preview is refreshed TargetFramesPerSecond times a second while the editor is
        /// visible and not paused; the freeze-preview request pauses or resumes it.
        /// WindowRegionSelectionAdorner stays unset: the region is selected in LorraLia.UI's region
        /// selector window, and a valid selection becomes the window region.
        /// </summary>
        protected WindowCaptureTriggerEditorBase(ICaptureController captureController, IRegionSelectorService regionSelector)
        {
            // Size.Empty is passed as the size argument. A result that is not valid leaves the
            // current region unchanged.
            ToggleRegionSelectionCommand = CommandWrapper.Create(async () =>
            {
                var result = await regionSelector.SelectRegion(Size.Empty);
                if (result.IsValid)
                {
                    Source.WindowRegion.Reset(result.Selection);
                }
            });
            // Reset with no argument is the same call that VisitLoad makes for a new trigger.
            ResetRegionCommand = CommandWrapper.Create(() => Source.WindowRegion.Reset());
            SavePreviewToFileCommand = CommandWrapper.Create(SavePreviewToFile);

            // Each request flips PausePreview, so one request pauses the preview and the next
            // resumes it.
            captureController.FreezePreviewRequest
                .Subscribe(_ => PausePreview = !PausePreview)
                .AddTo(Anchors);
            // Switch drops the old timer on every change, so hiding the editor, pausing, or a rate
            // of 0 or less stops the refreshes; for example, 4 fps refreshes every 250 ms. This
            // TargetFramesPerSecond belongs to the editor, not to the trigger.
            this.WhenAnyValue(x => x.IsEditorVisible, x => x.PausePreview, x => x.TargetFramesPerSecond)
                .Select(x => x.Item1 && !x.Item2 && x.Item3 > 0
                    ? Observable.Interval(TimeSpan.FromSeconds(1 / x.Item3))
                    : Observable.Empty<long>())
                .Switch()
                .Subscribe(_ => RefreshPreview())
                .AddTo(Anchors);
        }

        public ISelectionAdornerViewModel WindowRegionSelectionAdorner { get; }

        public CommandWrapper ToggleRegionSelectionCommand { get; }

        public CommandWrapper ResetRegionCommand { get; }

        public CommandWrapper SavePreviewToFileCommand { get; }

        public System.Windows.Media.Imaging.BitmapSource WindowImageSource { get; private set; }
        
        public System.Windows.Media.Imaging.BitmapSource TechnicalImageSource { get; private set; }

        public double TargetFramesPerSecond { get; set; }
        
        public bool HideTechnicalImage { get; set; }
        
        public bool PausePreview { get; set; }

        public bool IsEditorVisible { get; set; }
        
        /// <summary>
        /// Returns null for a null holder or for a holder whose count has already reached 0.
        /// </summary>
        protected System.Drawing.Bitmap ToBitmapSafe<TColor, TDepth>(IGenericImageHolder<TColor, TDepth> holder)
            where TColor : struct, Emgu.CV.IColor
            where TDepth : new()
        {
            if (holder == null)
            {
                return null;
            }

            // The rent is matched by the Dispose in finally, so the holder's count is the same
            // after this method as before.
            if (!holder.TryRent())
            {
                return null;
            }
            try
            {
                return holder.Image.ToBitmap();
            }
            catch (Exception ex)
            {
                Log.Warn($"Failed to convert image to bitmap");
                // On conversion failure a bundled error bitmap is shown in the preview instead of
                // an exception.
                return Resources.Res.L2_DC;
            }
            finally
            {
                holder.Dispose();
            }
        }

        private void RefreshPreview()
        {
            // The as cast gives null when a holder is not the generic Bgr byte type, and a null
            // holder leaves the preview empty.
            using var windowImage = ToBitmapSafe(Source?.WindowImage as IGenericImageHolder<Emgu.CV.Structure.Bgr, byte>);
            WindowImageSource = ToBitmapSourceSafe(windowImage);
            // With HideTechnicalImage set, the technical preview is cleared to null instead of
            // keeping the last frame.
            using var technicalImage = HideTechnicalImage ? null : ToBitmapSafe(Source?.TechnicalImage as IGenericImageHolder<Emgu.CV.Structure.Bgr, byte>);
            TechnicalImageSource = ToBitmapSourceSafe(technicalImage);
        }

        private void SavePreviewToFile()
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "PNG image|*.png", FileName = "preview.png" };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // Saves the window preview, not the technical image; nothing is written when the
            // holder is missing or already released.
            using var bitmap = ToBitmapSafe(Source.WindowImage as IGenericImageHolder<Emgu.CV.Structure.Bgr, byte>);
            bitmap?.Save(dialog.FileName, System.Drawing.Imaging.ImageFormat.Png);
        }

        /// <summary>
        /// Returns null for null input; a failed conversion yields the bundled error bitmap rather
        /// than throwing.
        /// </summary>
        protected System.Windows.Media.Imaging.BitmapSource ToBitmapSourceSafe(Bitmap bmp)
        {
            if (bmp == null)
            {
                return null;
            }
            try
            {
                return bmp.ToBitmapSource();
            }
            catch (Exception ex)
            {
                Log.Warn("Failed to convert unknown image to BitmapSource - returning OpenCV error image");
                var errorBmp = Resources.Res.L2_DC;
                return errorBmp.ToBitmapSource();
            }
        }
    }
}
