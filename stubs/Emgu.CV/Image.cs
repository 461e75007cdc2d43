// Stand-in for Emgu.CV (not served by any registry): Image<TColor, TDepth>, a managed pixel
// buffer (byte or float channels) with a region of interest, and the image operations LorraLia.OpenCVAuras calls.
using System;
using System.Drawing;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.Util;

namespace Emgu.CV
{
    /// <summary>
    /// Width, Height, Size and every operation work on the region of interest (ROI), which is the
    /// whole image unless set. Mat, Clone and GetSubRect return copies, never shared pixels.
    /// </summary>
    public partial class Image<TColor, TDepth> : DisposableObject, IInputOutputArray, IHasView
        where TColor : struct, IColor
        where TDepth : new()
    {
        private readonly Mat data;
        private Rectangle roi;

        public Image(Size size)
        {
            var depth = typeof(TDepth) == typeof(byte) ? DepthType.Cv8U
                : typeof(TDepth) == typeof(float) ? DepthType.Cv32F
                : throw new NotSupportedException($"Depth {typeof(TDepth).Name} is not supported");
            data = new Mat(size.Height, size.Width, depth, default(TColor).Dimension);
        }

        /// <summary>Set in whole-image coordinates and clipped to the image; Rectangle.Empty clears it.</summary>
        public Rectangle ROI
        {
            get => roi.IsEmpty ? new Rectangle(0, 0, data.Cols, data.Rows) : roi;
            set => roi = Rectangle.Intersect(value, new Rectangle(0, 0, data.Cols, data.Rows));
        }

        public int Width => ROI.Width;

        public int Height => ROI.Height;

        public Size Size => ROI.Size;

        /// <summary>The whole image's pixels as bytes, row by row with interleaved channels.</summary>
        public byte[] Bytes
        {
            get => Array.ConvertAll(data.Data, x => (byte)x);
            set => Array.Copy(Array.ConvertAll(value, x => (float)x), data.Data, data.Data.Length);
        }

        internal View View => new(data, ROI);

        View IHasView.View => View;

        /// <summary>A copy of the region of interest as a matrix.</summary>
        public Mat Mat
        {
            get
            {
                var mat = new Mat(Height, Width, data.Depth, data.Channels);
                View.CopyTo(mat.View);
                return mat;
            }
        }

        public Image<TColor, TDepth> Clone()
        {
            return Copy(View);
        }

        /// <summary>A copy of the given rectangle (relative to the ROI), which must lie inside the ROI.</summary>
        public Image<TColor, TDepth> GetSubRect(Rectangle rect)
        {
            return Copy(View.Sub(rect));
        }

        /// <summary>The mean of each channel over the ROI.</summary>
        public TColor GetAverage()
        {
            var view = View;
            var sum = new double[4];
            for (var y = 0; y < view.H; y++)
            for (var x = 0; x < view.W; x++)
            for (var c = 0; c < view.C; c++)
            {
                sum[c] += view[x, y, c];
            }

            var count = Math.Max(1, view.W * view.H);
            var result = default(TColor);
            result.MCvScalar = new MCvScalar(sum[0] / count, sum[1] / count, sum[2] / count) { V3 = sum[3] / count };
            return result;
        }

        /// <summary>
        /// Scales the ROI to (int)(Width * scale) x (int)(Height * scale) (at least 1x1) with bilinear
        /// interpolation, sampling at pixel centres as OpenCV does.
        /// </summary>
        public Image<TColor, TDepth> Resize(double scale, Inter interpolationType)
        {
            var source = View;
            var result = new Image<TColor, TDepth>(new Size(Math.Max(1, (int)(source.W * scale)), Math.Max(1, (int)(source.H * scale))));
            var target = result.View;
            for (var y = 0; y < target.H; y++)
            {
                var (y0, y1, ay) = Sample(y, (double)source.H / target.H, source.H);
                for (var x = 0; x < target.W; x++)
                {
                    var (x0, x1, ax) = Sample(x, (double)source.W / target.W, source.W);
                    for (var c = 0; c < target.C; c++)
                    {
                        var top = (1 - ax) * source[x0, y0, c] + ax * source[x1, y0, c];
                        var bottom = (1 - ax) * source[x0, y1, c] + ax * source[x1, y1, c];
                        target.Set(x, y, c, (1 - ay) * top + ay * bottom);
                    }
                }
            }

            return result;
        }

        /// <summary>Draws the rectangle's outline, or fills it when thickness is negative.</summary>
        public void Draw(Rectangle rect, TColor color, int thickness)
        {
            var view = View;
            var value = color.MCvScalar;
            if (thickness < 0)
            {
                for (var y = rect.Top; y < rect.Bottom; y++)
                for (var x = rect.Left; x < rect.Right; x++)
                {
                    view.Plot(x, y, value);
                }

                return;
            }

            var (l, t, r, b) = (rect.Left, rect.Top, rect.Right - 1, rect.Bottom - 1);
            CvInvoke.DrawLine(view, new Point(l, t), new Point(r, t), value, thickness);
            CvInvoke.DrawLine(view, new Point(r, t), new Point(r, b), value, thickness);
            CvInvoke.DrawLine(view, new Point(r, b), new Point(l, b), value, thickness);
            CvInvoke.DrawLine(view, new Point(l, b), new Point(l, t), value, thickness);
        }

        /// <summary>Draws the circle's outline, or fills it when thickness is negative.</summary>
        public void Draw(CircleF circle, TColor color, int thickness)
        {
            var view = View;
            var value = color.MCvScalar;
            var (center, radius, half) = (circle.Center, circle.Radius, Math.Max(thickness, 1) / 2.0);
            var reach = radius + half;
            for (var y = (int)Math.Floor(center.Y - reach); y <= (int)Math.Ceiling(center.Y + reach); y++)
            for (var x = (int)Math.Floor(center.X - reach); x <= (int)Math.Ceiling(center.X + reach); x++)
            {
                var distance = Math.Sqrt((x - center.X) * (x - center.X) + (y - center.Y) * (y - center.Y));
                if (thickness < 0 ? distance <= radius : Math.Abs(distance - radius) <= half)
                {
                    view.Plot(x, y, value);
                }
            }
        }

        protected override void DisposeObject()
        {
            data.Dispose();
        }

        private static Image<TColor, TDepth> Copy(View source)
        {
            var result = new Image<TColor, TDepth>(new Size(source.W, source.H));
            source.CopyTo(result.View);
            return result;
        }

        /// <summary>The two source samples around a target pixel's centre and the weight of the second.</summary>
        private static (int, int, double) Sample(int target, double ratio, int length)
        {
            var position = Math.Max((target + 0.5) * ratio - 0.5, 0);
            var first = Math.Min((int)position, length - 1);
            return (first, Math.Min(first + 1, length - 1), position - first);
        }
    }
}
