/*
 * Declares a reactive, disposable source of window images. Callers set the window handle, region,
 * capture source and target frame rate. They then read the current image and the timing
 * statistics.
 */
using System;
using System.Drawing;
using JetBrains.Annotations;
using PoeShared.Modularity;
using PoeShared.Scaffolding;

namespace LorraLia.OpenCVAuras.Native;

internal interface IWindowImageSource : IDisposableReactiveObject
{
    double FramesPerSecond { get; }
    TimeSpan FrameTime { get; }
    TimeSpan AverageProcessingTime { get; }
    TimeSpan AverageCaptureTime { get; }
    IImageHolder Source { get; }
    double TargetFramesPerSecond { get; set; }
    IntPtr WindowHandle { get; set; }
    Rectangle WindowRegion { get; set; }
    IWindowCaptureSource CaptureSource { get; set; }
    void Refresh();
}
