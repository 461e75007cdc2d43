using System.Windows;
using System.Windows.Media.Imaging;
using Emgu.CV.Structure;
using LorraLia.OpenCVAuras.Triggers.WindowCapture;
using LorraLia.OpenCVAuras.Native;
using LorraLia.Shared;
using LorraLia.OpenCVAuras.Scaffolding;

namespace LorraLia.OpenCVAuras.Triggers.ImageSearch
{ 
    internal abstract class ImageSearchTriggerEditorBase<TAuraProperties> 
        : WindowCaptureTriggerEditorBase<ImageSearchTriggerBase<TAuraProperties>, TAuraProperties>
        where TAuraProperties : ImageSearchTriggerProperties, new()
    {
        public BitmapSource ImageFilePreview { get; }
        
        public BitmapSource ImageFileMaskPreview { get; }
    }
}
