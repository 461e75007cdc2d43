using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DynamicData.Kernel;
using LorraLia.OnTopReplica;
using LorraLia.Shared;
using LorraLia.Shared.Hotkeys;
using LorraLia.Shared.Services;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using LorraLia.OpenCVAuras.Services;
using PoeShared.Modularity;
using PoeShared.Native;
using PoeShared.Scaffolding;
using PoeShared.Services;
using PoeShared.UI;
using LorraLia.OpenCVAuras.Native;
using LorraLia.OpenCVAuras.Scaffolding;
using PoeShared.UI.Hotkeys;

namespace LorraLia.OpenCVAuras.Triggers.WindowCapture
{
    internal abstract class WindowCaptureTriggerBase<TAuraProperties> : AuraTriggerBase<TAuraProperties>
        where TAuraProperties : class, IWindowCaptureTriggerProperties, new()
    {
        protected static readonly Bgr SuccessColor = new(31, 255, 39);
        protected static readonly Bgr FailureColor = new(33, 33, 255);
        protected static readonly Bgr RegionOfInterestColor = new(53, 212, 255);
        protected static readonly Bgr TentativeColor = new(31, 255, 155);
        protected static readonly Bgr TextColor = new(33, 33, 33);
        protected static readonly int LineThickness = 1;

        public IWindowSelectorService WindowSelector { get; }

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
            Title = new StringMatch()
        };

        public IWindowHandle AttachedWindow { get; }

        public bool AllowWindowSelection { get; set; }

        [AuraProperty]
        public bool EnablePreview { get; set; }

        public IImageHolder WindowImage { get; private set; }

        public IImageHolder TechnicalImage { get; private set; }

        public Exception? Error { get; protected set; }

        public override string TriggerName => "Window capture base";

        public override string TriggerDescription => "Window image capture (base). Do not use!";

        public double FramesPerSecond { get; private set; }

        public TimeSpan AverageProcessingTime { get; private set; }

        public TimeSpan AverageCaptureTime { get; private set; }

        public TimeSpan FrameTime { get; private set; }

        protected virtual Image<Bgr, byte>? ProcessWindowImage(Image<Bgr, byte> source) => source;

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
