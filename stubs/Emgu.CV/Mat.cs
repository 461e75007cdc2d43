// Stand-in for Emgu.CV (not served by any registry): Mat, a managed matrix of pixels, and the
// array interfaces that CvInvoke takes.
using System;
using System.Drawing;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.Util;

namespace Emgu.CV
{
    public interface IInputArray
    {
    }

    public interface IOutputArray
    {
    }

    public interface IInputOutputArray : IInputArray, IOutputArray
    {
    }

    /// <summary>Gives CvInvoke the pixels of a Mat or of an Image's region of interest.</summary>
    internal interface IHasView
    {
        View View { get; }
    }

    /// <summary>
    /// Rows of pixels with interleaved channels, kept as floats; an 8-bit matrix rounds and
    /// saturates each value it stores to 0..255. A new matrix is all zeros.
    /// </summary>
    public class Mat : DisposableObject, IInputOutputArray, IHasView
    {
        internal float[] Data = Array.Empty<float>();
        internal int Rows, Cols, Channels = 1;
        internal DepthType Depth;

        public Mat()
        {
        }

        public Mat(int rows, int cols, DepthType type, int channels)
        {
            Create(rows, cols, type, channels);
        }

        public int Height => Rows;

        public int Width => Cols;

        internal View View => new(this, new Rectangle(0, 0, Cols, Rows));

        View IHasView.View => View;

        /// <summary>Reallocates the matrix (zeroed) with the given shape, as an output array is.</summary>
        internal void Create(int rows, int cols, DepthType type, int channels)
        {
            Rows = rows;
            Cols = cols;
            Depth = type;
            Channels = channels;
            Data = new float[rows * cols * channels];
        }

        /// <summary>Sets every pixel: channel i takes the scalar's value i.</summary>
        public void SetTo(MCvScalar value)
        {
            var view = View;
            for (var y = 0; y < Rows; y++)
            for (var x = 0; x < Cols; x++)
            {
                view.Plot(x, y, value);
            }
        }

        /// <summary>Copies the pixels into a new image; a 1-channel matrix fills every channel.</summary>
        public Image<TColor, TDepth> ToImage<TColor, TDepth>()
            where TColor : struct, IColor
            where TDepth : new()
        {
            var image = new Image<TColor, TDepth>(new Size(Cols, Rows));
            View.CopyTo(image.View);
            return image;
        }

        protected override void DisposeObject()
        {
            Data = null;
        }
    }

    /// <summary>A rectangle of a matrix's pixels, addressed relative to its top-left corner.</summary>
    internal readonly struct View
    {
        private readonly Mat mat;
        public readonly int X, Y, W, H;

        public View(Mat mat, Rectangle region)
        {
            if (mat.Data == null)
            {
                throw new ObjectDisposedException(nameof(Mat));
            }

            this.mat = mat;
            (X, Y, W, H) = (region.X, region.Y, region.Width, region.Height);
        }

        public int C => mat.Channels;

        public float this[int x, int y, int c] => mat.Data[Index(x, y, c)];

        private int Index(int x, int y, int c) => ((Y + y) * mat.Cols + X + x) * mat.Channels + c;

        public void Set(int x, int y, int c, double value)
        {
            mat.Data[Index(x, y, c)] = mat.Depth == DepthType.Cv8U
                ? (float)Math.Clamp(Math.Round(value), 0, 255)
                : (float)value;
        }

        /// <summary>Sets one pixel to a colour; pixels outside the view are skipped (clipping).</summary>
        public void Plot(int x, int y, MCvScalar color)
        {
            if (x < 0 || y < 0 || x >= W || y >= H)
            {
                return;
            }

            for (var c = 0; c < C; c++)
            {
                Set(x, y, c, color[c]);
            }
        }

        public View Sub(Rectangle region)
        {
            if (!new Rectangle(0, 0, W, H).Contains(region))
            {
                throw new ArgumentOutOfRangeException(nameof(region), region, $"Outside of {W}x{H}");
            }

            region.Offset(X, Y);
            return new View(mat, region);
        }

        /// <summary>Copies into a view of the same size and channel count, or from one channel into all.</summary>
        public void CopyTo(View target)
        {
            if (target.W != W || target.H != H || (target.C != C && C != 1))
            {
                throw new NotSupportedException($"Cannot copy {W}x{H}x{C} into {target.W}x{target.H}x{target.C}");
            }

            for (var y = 0; y < H; y++)
            for (var x = 0; x < W; x++)
            for (var c = 0; c < target.C; c++)
            {
                target.Set(x, y, c, this[x, y, C == 1 ? 0 : c]);
            }
        }
    }
}
