using System;
using System.Drawing;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DynamicData.Kernel;
using LorraLia.Controls.ViewModels;
using LorraLia.OpenCVAuras.Services;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using PoeShared.Native;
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
        public ISelectionAdornerViewModel WindowRegionSelectionAdorner { get; }

        public CommandWrapper ToggleRegionSelectionCommand { get; }

        public CommandWrapper ResetRegionCommand { get; }

        public CommandWrapper SavePreviewToFileCommand { get; }

        public System.Windows.Media.Imaging.BitmapSource WindowImageSource { get; }
        
        public System.Windows.Media.Imaging.BitmapSource TechnicalImageSource { get; }

        public double TargetFramesPerSecond { get; set; }
        
        public bool HideTechnicalImage { get; set; }
        
        public bool PausePreview { get; set; }

        public bool IsEditorVisible { get; set; }
        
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
            holder.TryRent();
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
