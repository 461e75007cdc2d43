/*
 * Declares capture through a given capture source that returns an image holder and exposes a
 * lifetime for those images.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using Emgu.CV;
using Emgu.CV.Structure;

namespace LorraLia.OpenCVAuras.Native;

internal interface ICachingWindowCaptureSource
{
    TimeSpan ImageTimeToLive { get; }
    IImageHolder Capture(IWindowCaptureSource captureSource, IntPtr hWnd, Rectangle region);
}
