/*
 * Declares the settable properties a window-capture trigger adds to the shared trigger properties:
 * which window and integer-pixel region to capture, the capture source, preview, and target frame
 * rate.
 */
using System.Drawing;
using LorraLia.Shared;
using LorraLia.Shared.Services;

namespace LorraLia.OpenCVAuras.Triggers.WindowCapture
{
    internal interface IWindowCaptureTriggerProperties : IAuraTriggerProperties
    {
        Rectangle WindowRegion { get; set; }
        
        WindowMatchParams WindowMatchParams { get; set; }
        
        bool EnablePreview { get; set; }
        
        bool ForceRegionCapture { get; set; }

        string CaptureSourceName { get; set; }

        double TargetFramesPerSecond { get; set; }
    }
}
