/*
 * Declares aura trigger settings for window capture: window matching, region, preview toggle,
 * capture source name and target frame rate.
 */
using System.Drawing;
using LorraLia.Shared;
using LorraLia.Shared.Services;

namespace LorraLia.OpenCVAuras.Triggers.WindowCapture;

internal interface IWindowCaptureTriggerProperties : IAuraTriggerProperties
{
    Rectangle WindowRegion { get; set; }
    WindowMatchParams WindowMatchParams { get; set; }
    bool EnablePreview { get; set; }
    string CaptureSourceName { get; set; }
    double TargetFramesPerSecond { get; set; }
}
