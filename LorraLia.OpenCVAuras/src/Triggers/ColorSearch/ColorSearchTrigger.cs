/*
 * Measures how close a captured region comes to a target colour. ProcessWindowImage scores both
 * the average colour of the whole frame and the 95th-percentile score of its rows, keeps the
 * larger in ColorSimilarity, and paints each row grey by its score into TechnicalImage. The
 * constructor's subscription then turns ColorSimilarity and the threshold into TriggerValue.
 * VisitLoad and VisitSave copy the target colour and threshold to and from the stored properties.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Media;
using LorraLia.OpenCVAuras.Triggers.WindowCapture;
using LorraLia.Shared;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Color = System.Windows.Media.Color;
using LorraLia.OpenCVAuras.Native;
using LorraLia.OpenCVAuras.Scaffolding;
using JetBrains.Annotations;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using LorraLia.OpenCVAuras.Services;
using LorraLia.Shared.Services;
using ReactiveUI;

namespace LorraLia.OpenCVAuras.Triggers.ColorSearch
{
    [UsedImplicitly]
    internal sealed class ColorSearchTrigger : WindowCaptureTriggerBase<ColorSearchTriggerProperties>
    {
        public ColorSearchTrigger(
            IWindowSelectorService windowSelector,
            ICaptureSourceProvider captureSourceProvider,
            ICachingWindowCaptureSource windowCapture)
            : base(windowSelector, captureSourceProvider, windowCapture)
        {
            // The trigger is on while the region's colour is at least as similar as the threshold.
            this.WhenAnyValue(x => x.ColorSimilarity, x => x.ColorSimilarityThreshold)
                .Subscribe(x => TriggerValue = x.Item1 >= x.Item2)
                .AddTo(Anchors);
        }

        public override string TriggerName { get; } = "Image Color";

        public override string TriggerDescription { get; } =
            "Watches for color in the specified region";

        [ComparisonIgnore]
        public Color? SourceColor { get; private set; }

        [AuraProperty]
        public Color TargetColor { get; set; }

        [ComparisonIgnore]
        public double ColorSimilarity { get; private set; }

        [AuraProperty]
        public double ColorSimilarityThreshold { get; set; }

        protected override Image<Bgr, byte> ProcessWindowImage(Image<Bgr, byte> source)
        {
            var averageColor = source.GetAverage();
            // The casts truncate, so an average red of 127.9 shows as 127.
            SourceColor = Color.FromRgb((byte)averageColor.Red, (byte)averageColor.Green, (byte)averageColor.Blue);

            var averageSimilarity = averageColor.GetSimilarity(TargetColor.ToBgr());

            var colorImage = new Mat(source.Height,
                source.Width,
                DepthType.Cv8U,
                3);

            // Select is lazy: rows are scored and drawn only while TakeNthPercentile enumerates
            // them, and a frame of height 0 scores 0 here.
            var similarityRows = Enumerable.Range(0, source.Height)
                .Select(idx =>
                {
                    using var rowPixels = source.GetSubRect(new Rectangle(0, idx, source.Width, 1));
                    var lineSimilarity = rowPixels.GetAverage().GetSimilarity(TargetColor.ToBgr());

                    // Brightness shows the row's score: 0.5 paints mid grey and 1 paints white.
                    var scalar = new Bgr(lineSimilarity * 255, lineSimilarity * 255, lineSimilarity * 255);
                    CvInvoke.Line(colorImage,
                        new Point(0, idx),
                        new Point(source.Width, idx),
                        scalar.MCvScalar);

                    return lineSimilarity;
                })
                .TakeNthPercentile(0.95);

            // With 100 rows, the row score is that of the 95th lowest row, so six rows matching
            // the target lift it even when the average colour is far off.
            var maxSimilarity = Math.Max(averageSimilarity, similarityRows);

            // Empty matrices are not pushed to the technical image.
            if (colorImage != null && colorImage.Height > 0 && colorImage.Width > 0)
            {
                TechnicalImage.SetNewImage(colorImage);
            }

            // Setting this fires the constructor's subscription, which updates TriggerValue.
            ColorSimilarity = maxSimilarity;

            WindowImage.SetNewImage(source);

            return base.ProcessWindowImage(source);
        }

        protected override void VisitLoad(ColorSearchTriggerProperties source)
        {
            if (source == null)
            {
                TargetColor = Colors.White;
                // A threshold of 0.99 allows a colour distance of about 4.4 from white (0.01 ×
                // 441.7).
                ColorSimilarityThreshold = 0.99;
            }
            else
            {
                TargetColor = source.TargetColor;
                ColorSimilarityThreshold = source.ColorSimilarityThreshold;
            }
            base.VisitLoad(source);
        }

        protected override void VisitSave(ColorSearchTriggerProperties source)
        {
            // Base settings are written first, then this trigger's own.
            base.VisitSave(source);
            source.TargetColor = TargetColor;
            source.ColorSimilarityThreshold = ColorSimilarityThreshold;
        }
    }
}
