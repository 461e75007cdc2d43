/*
 * Implements the window image source as a reactive object. Its capture settings are plain settable
 * properties. The frame rate, timings and current image have private setters.
 */
using System;
using System.Drawing;
using PoeShared.Modularity;
using PoeShared.Scaffolding;

namespace LorraLia.OpenCVAuras.Native;

internal sealed class WindowImageSource : DisposableReactiveObject, IWindowImageSource
{
    public IWindowCaptureSource CaptureSource { get; set; }

    public void Refresh()
    {
    }

    public double FramesPerSecond { get; private set; }

    public TimeSpan FrameTime { get; private set; }

    public TimeSpan AverageProcessingTime { get; private set; }

    public TimeSpan AverageCaptureTime { get; private set; }

    /// <summary>
    /// The target rate is stored exactly as given, with no range check.
    /// </summary>
    public double TargetFramesPerSecond { get; set; }

    [ComparisonIgnore]
    public IImageHolder Source { get; private set; }

    public IntPtr WindowHandle { get; set; }

    public Rectangle WindowRegion { get; set; }
}
