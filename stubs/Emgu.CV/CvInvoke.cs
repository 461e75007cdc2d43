// Stand-in for Emgu.CV (not served by any registry): the CvInvoke functions LorraLia.OpenCVAuras calls, computed
// in managed code (template matching, min/max search, contours, lines, a text marker).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;

namespace Emgu.CV
{
    public static class CvInvoke
    {
        private static readonly Point[] Directions =
        {
            new(1, 0), new(1, 1), new(0, 1), new(-1, 1), new(-1, 0), new(-1, -1), new(0, -1), new(1, -1)
        };

        /// <summary>
        /// Slides the template over the image and writes, for every top-left position, the
        /// normalized correlation coefficient (-1..1) into result, reallocated as a 1-channel float
        /// matrix of (image - template + 1) size. Image and template must have the same channel
        /// count. A mask of the template's size weights each template pixel (0 leaves it out; a
        /// 1-channel mask applies to every channel); means are taken per channel over the weighted
        /// pixels. A flat window or template gives 0.
        /// </summary>
        public static void MatchTemplate(IInputArray image, IInputArray templ, IOutputArray result, TemplateMatchingType method, IInputArray mask = null)
        {
            var source = ViewOf(image);
            var template = ViewOf(templ);
            var weights = mask == null ? (View?)null : ViewOf(mask);
            if (template.W > source.W || template.H > source.H || template.C != source.C)
            {
                throw new ArgumentException($"Template {template.W}x{template.H}x{template.C} does not fit image {source.W}x{source.H}x{source.C}");
            }

            if (weights is { } m && (m.W != template.W || m.H != template.H))
            {
                throw new ArgumentException("Mask must be the template's size");
            }

            int tw = template.W, th = template.H, channels = template.C;
            var w = new double[tw * th * channels];
            var weightSum = new double[channels];
            var templateMean = new double[channels];
            for (var y = 0; y < th; y++)
            for (var x = 0; x < tw; x++)
            for (var c = 0; c < channels; c++)
            {
                var weight = weights is { } mv ? mv[x, y, mv.C == 1 ? 0 : c] : 1;
                w[(y * tw + x) * channels + c] = weight;
                weightSum[c] += weight;
                templateMean[c] += weight * template[x, y, c];
            }

            var templateDev = new double[w.Length];
            var templateNorm = 0d;
            for (var y = 0; y < th; y++)
            for (var x = 0; x < tw; x++)
            for (var c = 0; c < channels; c++)
            {
                var i = (y * tw + x) * channels + c;
                var dev = w[i] * (template[x, y, c] - (weightSum[c] > 0 ? templateMean[c] / weightSum[c] : 0));
                templateDev[i] = dev;
                templateNorm += dev * dev;
            }

            var output = result as Mat ?? throw new NotSupportedException("MatchTemplate writes into a Mat");
            output.Create(source.H - th + 1, source.W - tw + 1, DepthType.Cv32F, 1);
            var scores = output.View;
            Parallel.For(0, scores.H, oy =>
            {
                var windowMean = new double[channels];
                for (var ox = 0; ox < scores.W; ox++)
                {
                    Array.Clear(windowMean);
                    for (var y = 0; y < th; y++)
                    for (var x = 0; x < tw; x++)
                    for (var c = 0; c < channels; c++)
                    {
                        windowMean[c] += w[(y * tw + x) * channels + c] * source[ox + x, oy + y, c];
                    }

                    double numerator = 0, windowNorm = 0;
                    for (var y = 0; y < th; y++)
                    for (var x = 0; x < tw; x++)
                    for (var c = 0; c < channels; c++)
                    {
                        var i = (y * tw + x) * channels + c;
                        var dev = w[i] * (source[ox + x, oy + y, c] - (weightSum[c] > 0 ? windowMean[c] / weightSum[c] : 0));
                        numerator += templateDev[i] * dev;
                        windowNorm += dev * dev;
                    }

                    var denominator = Math.Sqrt(templateNorm * windowNorm);
                    scores.Set(ox, oy, 0, denominator > 0 ? Math.Clamp(numerator / denominator, -1, 1) : 0);
                }
            });
        }

        /// <summary>The smallest and largest value of the first channel and their first positions (NaN skipped).</summary>
        public static void MinMaxLoc(IInputArray arr, ref double minVal, ref double maxVal, ref Point minLoc, ref Point maxLoc)
        {
            var view = ViewOf(arr);
            (minVal, maxVal, minLoc, maxLoc) = (double.PositiveInfinity, double.NegativeInfinity, Point.Empty, Point.Empty);
            for (var y = 0; y < view.H; y++)
            for (var x = 0; x < view.W; x++)
            {
                var value = view[x, y, 0];
                if (value < minVal)
                {
                    (minVal, minLoc) = (value, new Point(x, y));
                }

                if (value > maxVal)
                {
                    (maxVal, maxLoc) = (value, new Point(x, y));
                }
            }

            if (minVal > maxVal) // no value at all
            {
                (minVal, maxVal) = (0, 0);
            }
        }

        /// <summary>
        /// Simple border following on a binary image (non-zero first channel = object): the outer
        /// border of every 8-connected object, traced clockwise from its top-left pixel (Moore
        /// neighbour tracing) and reduced to the corner points (ChainApproxSimple). Hole borders are
        /// not traced and no hierarchy is written; the image is left unchanged.
        /// </summary>
        public static void FindContours(IInputOutputArray image, IOutputArray contours, IOutputArray hierarchy, RetrType mode, ChainApproxMethod method)
        {
            var view = ViewOf(image);
            bool IsObject(Point p) => p.X >= 0 && p.Y >= 0 && p.X < view.W && p.Y < view.H && view[p.X, p.Y, 0] != 0;

            var visited = new bool[view.W * view.H];
            var found = new List<Point[]>();
            for (var y = 0; y < view.H; y++)
            for (var x = 0; x < view.W; x++)
            {
                var start = new Point(x, y);
                if (visited[y * view.W + x] || !IsObject(start))
                {
                    continue;
                }

                var stack = new Stack<Point>();
                stack.Push(start);
                visited[y * view.W + x] = true;
                while (stack.Count > 0)
                {
                    var p = stack.Pop();
                    foreach (var d in Directions)
                    {
                        var n = new Point(p.X + d.X, p.Y + d.Y);
                        if (IsObject(n) && !visited[n.Y * view.W + n.X])
                        {
                            visited[n.Y * view.W + n.X] = true;
                            stack.Push(n);
                        }
                    }
                }

                found.Add(Simplify(TraceBorder(start, IsObject)));
            }

            ((VectorOfVectorOfPoint)contours).Contours = found.ToArray();
        }

        public static void Line(IInputOutputArray img, Point pt1, Point pt2, MCvScalar color, int thickness = 1)
        {
            DrawLine(ViewOf(img), pt1, pt2, color, thickness);
        }

        /// <summary>
        /// Draws no glyphs: rendering Hershey text needs font data this stand-in does not have. It
        /// draws only a marker: the text's baseline from org, about 20 * fontScale pixels per
        /// character long, in the given colour and thickness.
        /// </summary>
        public static void PutText(IInputOutputArray img, string text, Point org, FontFace fontFace, double fontScale, MCvScalar color, int thickness = 1)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            var length = (int)Math.Round(text.Length * 20 * fontScale);
            DrawLine(ViewOf(img), org, new Point(org.X + length, org.Y), color, thickness);
        }

        internal static View ViewOf(IInputArray array)
        {
            return array is IHasView hasView
                ? hasView.View
                : throw new NotSupportedException($"{array?.GetType().Name} is not an image or matrix");
        }

        /// <summary>Bresenham's line with a square brush of the given thickness, clipped to the view.</summary>
        internal static void DrawLine(View view, Point from, Point to, MCvScalar color, int thickness)
        {
            thickness = Math.Max(thickness, 1);
            int dx = Math.Abs(to.X - from.X), dy = -Math.Abs(to.Y - from.Y);
            int sx = from.X < to.X ? 1 : -1, sy = from.Y < to.Y ? 1 : -1;
            int error = dx + dy, x = from.X, y = from.Y;
            while (true)
            {
                for (var by = -(thickness - 1) / 2; by <= thickness / 2; by++)
                for (var bx = -(thickness - 1) / 2; bx <= thickness / 2; bx++)
                {
                    view.Plot(x + bx, y + by, color);
                }

                if (x == to.X && y == to.Y)
                {
                    return;
                }

                var e2 = 2 * error;
                if (e2 >= dy)
                {
                    error += dy;
                    x += sx;
                }

                if (e2 <= dx)
                {
                    error += dx;
                    y += sy;
                }
            }
        }

        /// <summary>
        /// Moore neighbour tracing from the object's top-left pixel (whose left neighbour is
        /// background), stopping when the first step is about to be repeated.
        /// </summary>
        private static List<Point> TraceBorder(Point start, Func<Point, bool> isObject)
        {
            var border = new List<Point> { start };
            var current = start;
            var backtrack = 4; // direction from current to the background pixel last examined
            Point? second = null;
            while (true)
            {
                Point? next = null;
                for (var i = 1; i <= 8; i++)
                {
                    var d = (backtrack + i) % 8;
                    var candidate = new Point(current.X + Directions[d].X, current.Y + Directions[d].Y);
                    if (isObject(candidate))
                    {
                        var previous = Directions[(backtrack + i - 1) % 8];
                        var background = new Point(current.X + previous.X, current.Y + previous.Y);
                        backtrack = Array.IndexOf(Directions, new Point(background.X - candidate.X, background.Y - candidate.Y));
                        next = candidate;
                        break;
                    }
                }

                if (next == null)
                {
                    return border; // a single pixel
                }

                if (current == start)
                {
                    if (second == next)
                    {
                        border.RemoveAt(border.Count - 1);
                        return border;
                    }

                    second ??= next;
                }

                border.Add(next.Value);
                current = next.Value;
            }
        }

        /// <summary>Keeps only the points where the direction of the (closed) border changes.</summary>
        private static Point[] Simplify(List<Point> border)
        {
            if (border.Count < 3)
            {
                return border.ToArray();
            }

            var corners = new List<Point>();
            for (var i = 0; i < border.Count; i++)
            {
                var before = border[(i + border.Count - 1) % border.Count];
                var point = border[i];
                var after = border[(i + 1) % border.Count];
                if (point.X - before.X != after.X - point.X || point.Y - before.Y != after.Y - point.Y)
                {
                    corners.Add(point);
                }
            }

            return corners.Count > 0 ? corners.ToArray() : new[] { border[0] };
        }
    }
}
