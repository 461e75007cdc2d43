/*
 * Editor for the colour search trigger: it adds one command on top of the shared window capture
 * editor.
 */
using System.Drawing;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Media;
using LorraLia.OpenCVAuras.Native;
using LorraLia.OpenCVAuras.Scaffolding;
using LorraLia.Controls.Services;
using LorraLia.OpenCVAuras.Services;
using LorraLia.OpenCVAuras.Triggers.WindowCapture;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using JetBrains.Annotations;
using Microsoft.Win32;
using Color = System.Drawing.Color;
using MediaColor = System.Windows.Media.Color;
using Point = System.Drawing.Point;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;

namespace LorraLia.OpenCVAuras.Triggers.ColorSearch
{
    internal sealed class ColorSearchTriggerEditor : WindowCaptureTriggerEditorBase<ColorSearchTrigger, ColorSearchTriggerProperties>
    {
        public ColorSearchTriggerEditor(ICaptureController captureController, IRegionSelectorService regionSelector) : base(captureController, regionSelector)
        {
            // Copies the last measured average colour into the target. SourceColor is null until a
            // frame has been processed, and in that case the target keeps its current value.
            CopySourceToTargetCommand = CommandWrapper.Create(() => Source.TargetColor = Source.SourceColor ?? Source.TargetColor);
        }

        public CommandWrapper CopySourceToTargetCommand { get; }
    }
}
