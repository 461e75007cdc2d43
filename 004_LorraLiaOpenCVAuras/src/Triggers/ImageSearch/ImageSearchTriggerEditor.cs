using System.Drawing;
using System.Windows;
#if DEBUG
using System.Windows.Shapes;
#endif
using LorraLia.Shared.Services;
using Emgu.CV;
using Emgu.CV.Structure;
using LorraLia.OpenCVAuras.Services;
using LorraLia.OpenCVAuras.Native;
using Microsoft.Win32;
using PoeShared.Native;
using LorraLia.OpenCVAuras.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI.Hotkeys;
using WindowsClipboard = System.Windows.Clipboard;
using Rectangle = System.Drawing.Rectangle;

namespace LorraLia.OpenCVAuras.Triggers.ImageSearch
{
    internal sealed class ImageSearchTriggerEditor : ImageSearchTriggerEditorBase<ImageSearchTriggerProperties>
    {
        public CommandWrapper OpenImageFileSelectorCommand { get; }

        public CommandWrapper CopyPreviewCommand { get; }

        public CommandWrapper ResetImageCommand { get; }

        public CommandWrapper SaveImageToFile { get; }
        
        public string LastOpenedFile { get; set; }
    }
}
