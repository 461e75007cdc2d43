/*
 * Helpers for Emgu images: contour search, scoped or direct region-of-interest changes, colour
 * similarity, nearest-rank percentiles and rectangle centres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using JetBrains.Annotations;
using PoeShared.Scaffolding;
using System.Drawing;
using Emgu.CV.Util;
using PoeShared.Native;

namespace LorraLia.OpenCVAuras.Scaffolding
{
    internal static class ImageCvExtensions
    {
        public static VectorOfVectorOfPoint FindContours(this Mat image,
            ChainApproxMethod method = ChainApproxMethod.ChainApproxSimple,
            RetrType type = RetrType.List)
        {
            // The input matrix is disposed on return, so a caller must not use it afterwards.
            // OpenCV expects it to be an 8-bit single-channel image.
            using var openCvGrayFrame = image; 
            var contoursFound = new VectorOfVectorOfPoint();
            using var heirs = new Mat();
            CvInvoke.FindContours(
                openCvGrayFrame, 
                contoursFound, 
                heirs, 
                type,
                method);
            {
                return contoursFound;
            }
        }

        public static IDisposable UseROI<TColor, TDepth>(this Image<TColor, TDepth> image, Rectangle roi)
            where TColor: struct, IColor
            where TDepth: struct
        {
            // Disposing the result restores the ROI saved here, so nested uses must be disposed in
            // reverse order.
            var savedRoi = image.ROI;
            image.ROI = roi;
            return Disposable.Create(() => { image.ROI = savedRoi; });
        }

        /// <summary>Sets the ROI and returns the same image.</summary>
        public static Image<TColor, TDepth> SetRoi<TColor, TDepth>(this Image<TColor, TDepth> image, Rectangle roi)
            where TColor: struct, IColor
            where TDepth: struct
        {
            image.ROI = roi;
            return image;
        }

        /// <summary>
        /// 1 for the same colour, 0 for black against white: one minus the distance of the two
        /// colours in BGR space over the largest distance there is.
        /// </summary>
        public static double GetSimilarity(this Bgr color, Bgr other)
        {
            var distance = Math.Sqrt(
                Math.Pow(color.Blue - other.Blue, 2) +
                Math.Pow(color.Green - other.Green, 2) +
                Math.Pow(color.Red - other.Red, 2));
            // The largest distance, black to white, is sqrt(3 * 255 * 255), about 441.7. Pure red
            // against black is 255 away, giving 1 - 255 / 441.7, about 0.42.
            return 1 - distance / Math.Sqrt(3 * 255 * 255);
        }

        public static Bgr ToBgr(this System.Windows.Media.Color color)
        {
            // Alpha is dropped and the channels are reordered to blue, green, red.
            return new Bgr(color.B, color.G, color.R);
        }

        /// <summary>
        /// The value below which the given share of the values lie (nearest rank): 0.95 of
        /// 1..100 is 95. No values give 0.
        /// </summary>
        public static double TakeNthPercentile(this IEnumerable<double> values, double percentile)
        {
            // The sequence is enumerated once here, so side effects inside it run once per
            // element.
            var sorted = values.OrderBy(x => x).ToArray();
            if (sorted.Length == 0)
            {
                return 0;
            }

            // For 10 values at 0.95, the rank is ceil(9.5) = 10, which is index 9, the largest.
            // The clamp keeps percentile 0 at the smallest value and percentiles above 1 at the
            // largest.
            var rank = (int)Math.Ceiling(percentile * sorted.Length);
            return sorted[Math.Clamp(rank - 1, 0, sorted.Length - 1)];
        }

        public static PointF Center(this Rectangle rectangle)
        {
            // Float halves keep odd sizes exact: (0, 0, 5, 5) gives (2.5, 2.5).
            return new PointF(rectangle.X + rectangle.Width / 2f, rectangle.Y + rectangle.Height / 2f);
        }
    }
}
