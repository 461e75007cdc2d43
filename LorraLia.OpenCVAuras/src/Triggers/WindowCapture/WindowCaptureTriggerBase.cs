/*
 * Base for triggers that watch a region of a window. It mirrors the target window with the window
 * selector service and captures frames on a task-pool timer through the shared capture cache. Each
 * frame goes to ProcessWindowImage, which subclasses override to set TriggerValue and to fill
 * WindowImage and TechnicalImage. Timing figures are updated after every frame, and VisitLoad and
 * VisitSave move the common settings to and from the saved properties.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DynamicData.Kernel;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using LorraLia.OpenCVAuras.Services;
using PoeShared.Modularity;
using PoeShared.Native;
using PoeShared.Scaffolding;
using LorraLia.OpenCVAuras.Native;
using LorraLia.OpenCVAuras.Scaffolding;
using PoeShared.UI.Hotkeys;
using ReactiveUI;

namespace LorraLia.OpenCVAuras.Triggers.WindowCapture
{
    internal abstract class WindowCaptureTriggerBase<TAuraProperties> : AuraTriggerBase<TAuraProperties>
        where TAuraProperties : class, IWindowCaptureTriggerProperties, new()
    {
        /// <summary>
        /// Colours are in Bgr order, so SuccessColor (31, 255, 39) is mostly green and FailureColor
        /// (33, 33, 255) is mostly red.
        /// </summary>
        protected static readonly Bgr SuccessColor = new(31, 255, 39);
        protected static readonly Bgr FailureColor = new(33, 33, 255);
        protected static readonly Bgr RegionOfInterestColor = new(53, 212, 255);
        protected static readonly Bgr TentativeColor = new(31, 255, 155);
        protected static readonly Bgr TextColor = new(33, 33, 33);
        protected static readonly int LineThickness = 1;

        /// <summary>
        /// The timer starts at construction and is restarted at the end of each CaptureFrame, so
        /// FrameTime measures the gap between the ends of two frames. The first frame's time
        /// includes everything since construction.
        /// </summary>
        private readonly Stopwatch frameTimer = Stopwatch.StartNew();

        protected WindowCaptureTriggerBase(
            IWindowSelectorService windowSelector,
            ICaptureSourceProvider captureSourceProvider,
            ICachingWindowCaptureSource windowCapture)
        {
            WindowSelector = windowSelector;
            WindowRegion = new ThumbnailRegion();
            KnownCaptureSource = captureSourceProvider.SourceName;
            // Both holders start with no image and a count of 1 owned by this trigger; that rent
            // is given back when the Anchors are disposed.
            WindowImage = new ImageHolder(null).AddTo(Anchors);
            TechnicalImage = new ImageHolder(null).AddTo(Anchors);

            // This subscription and the next mirror TargetWindow with the selector service in both
            // directions, so a change on either side reaches the other.
            this.WhenAnyValue(x => x.TargetWindow)
                .Subscribe(x => windowSelector.TargetWindow = x)
                .AddTo(Anchors);
            windowSelector.WhenAnyValue(x => x.TargetWindow)
                .Subscribe(x => TargetWindow = x)
                .AddTo(Anchors);
            // AttachedWindow follows the selector's active window. While it is null, the capture
            // timer below produces no frames.
            windowSelector.WhenAnyValue(x => x.ActiveWindow)
                .Subscribe(x => AttachedWindow = x)
                .AddTo(Anchors);

            // While a window is attached, a frame is taken every 1/TargetFramesPerSecond seconds
            // (back to back when no rate is set); a frame waits for the one before to finish.
            this.WhenAnyValue(x => x.AttachedWindow, x => x.SelectedCaptureSource, x => x.TargetFramesPerSecond)
                .Select(x => x.Item1 == null
                    ? Observable.Empty<long>()
                    : Observable.Interval(x.Item3 > 0 ? TimeSpan.FromSeconds(1 / x.Item3) : TimeSpan.Zero, TaskPoolScheduler.Default)
                        .Do(_ => CaptureFrame(x.Item1, captureSourceProvider.ResolveByName(x.Item2), windowCapture)))
                .Switch()
                .Subscribe()
                .AddTo(Anchors);
        }

        public IWindowSelectorService WindowSelector { get; }

        /// <summary>
        /// The property is get-only, so VisitLoad and the editor commands change the region in
        /// place through Reset instead of replacing it.
        /// </summary>
        [AuraProperty]
        public ThumbnailRegion WindowRegion { get; }

        [AuraProperty]
        public string SelectedCaptureSource { get; set; }

        public string[] KnownCaptureSource { get; }

        [AuraProperty]
        public double TargetFramesPerSecond { get; set; }

        [AuraProperty]
        public WindowMatchParams TargetWindow { get; set; } = new()
        {
            ClassName = new StringMatch(),
            Title = string.Empty
        };

        public IWindowHandle AttachedWindow { get; private set; }

        public bool AllowWindowSelection { get; set; }

        [AuraProperty]
        public bool EnablePreview { get; set; }

        /// <summary>
        /// Subclasses fill these holders in ProcessWindowImage. The editor reads them on its own
        /// timer and rents each holder around every read.
        /// </summary>
        public IImageHolder WindowImage { get; private set; }

        public IImageHolder TechnicalImage { get; private set; }

        public Exception? Error { get; protected set; }

        public override string TriggerName => "Window capture base";

        public override string TriggerDescription => "Window image capture (base). Do not use!";

        public double FramesPerSecond { get; private set; }

        public TimeSpan AverageProcessingTime { get; private set; }

        public TimeSpan AverageCaptureTime { get; private set; }

        public TimeSpan FrameTime { get; private set; }

        /// <summary>
        /// The default passes the frame through. CaptureFrame ignores the return value and gives
        /// back its rent when it returns, so an override must not keep source beyond the call;
        /// SetNewImage stores a converted copy instead.
        /// </summary>
        protected virtual Image<Bgr, byte>? ProcessWindowImage(Image<Bgr, byte> source) => source;

        /// <summary>
        /// Captures the region (the whole client area when none is set) through the shared frame
        /// cache and processes it; a failure is kept in Error and the next frame tries again.
        /// </summary>
        private void CaptureFrame(IWindowHandle window, IWindowCaptureSource captureSource, ICachingWindowCaptureSource windowCapture)
        {
            try
            {
                // An empty region means none was chosen, and the whole client area is used from
                // the origin instead; for example, an 800×600 client area gives (0, 0, 800, 600).
                var region = WindowRegion.GetScaledDownRegion();
                if (region.IsEmpty)
                {
                    region = new Rectangle(Point.Empty, NativeMethods.GetClientRect(window.Handle).Size);
                }

                var sw = Stopwatch.StartNew();
                // The holder may be a frame that another trigger captured less than one 60 Hz
                // refresh ago; the using statement gives the rent back.
                using var frame = windowCapture.Capture(captureSource, window.Handle, region);
                // Capture time is read before processing starts, so processing time is the total
                // elapsed time minus this value.
                var captureTime = sw.Elapsed;
                ProcessWindowImage(frame.Image);
                AverageCaptureTime = Average(AverageCaptureTime, captureTime);
                AverageProcessingTime = Average(AverageProcessingTime, sw.Elapsed - captureTime);
                Error = null;
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to capture window {window.Handle}", e);
                Error = e;
            }

            // This runs after a failure as well, so the frame rate counts attempts; for example,
            // 50 ms between frames gives 20 fps.
            FrameTime = frameTimer.Elapsed;
            frameTimer.Restart();
            FramesPerSecond = 1 / FrameTime.TotalSeconds;
        }

        /// <summary>A moving average in which each new value weighs a tenth.</summary>
        private static TimeSpan Average(TimeSpan average, TimeSpan value)
        {
            // A zero average means there is no average yet, so the first sample is taken whole.
            // After that, an average of 10 ms and a new 20 ms give (90 + 20) / 10 = 11 ms. Integer
            // ticks round toward zero.
            return average == TimeSpan.Zero ? value : TimeSpan.FromTicks((average.Ticks * 9 + value.Ticks) / 10);
        }

        protected override void VisitLoad(TAuraProperties source)
        {
            // A null source means a new trigger: region, preview and window match are reset to
            // defaults.
            if (source == null)
            {
                WindowRegion.Reset();
                EnablePreview = false;
                TargetWindow.Reset();
            }
            else
            {
                WindowRegion.Reset(source.WindowRegion);
                EnablePreview = source.EnablePreview;
                TargetWindow = source.WindowMatchParams;
                // Only a loaded trigger sets the frame rate and the capture source; a new trigger
                // keeps its current values for both.
                TargetFramesPerSecond = source.TargetFramesPerSecond;
                SelectedCaptureSource = source.CaptureSourceName;
            }
        }

        protected override void VisitSave(TAuraProperties source)
        {
            // The region is stored scaled down, whatever GetScaledDownRegion does, rather than as
            // shown in the editor.
            source.WindowRegion = WindowRegion.GetScaledDownRegion();
            source.WindowMatchParams = TargetWindow;
            source.EnablePreview = EnablePreview;
            source.TargetFramesPerSecond = TargetFramesPerSecond;
            source.CaptureSourceName = SelectedCaptureSource;
        }
    }
}
