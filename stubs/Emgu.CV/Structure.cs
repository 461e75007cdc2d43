// Stand-in for Emgu.CV (not served by any registry): the colour and shape structures that LorraLia.OpenCVAuras
// uses (IColor, Bgr, MCvScalar, CircleF).
using System.Drawing;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    /// <summary>A pixel colour type: its channel count and its value as a scalar.</summary>
    public interface IColor
    {
        int Dimension { get; }

        MCvScalar MCvScalar { get; set; }
    }
}

namespace Emgu.CV.Structure
{
    /// <summary>Up to four channel values (V0 is the first channel).</summary>
    public struct MCvScalar
    {
        public double V0, V1, V2, V3;

        public MCvScalar(double v0, double v1, double v2)
        {
            V0 = v0;
            V1 = v1;
            V2 = v2;
            V3 = 0;
        }

        internal double this[int channel] => channel switch { 0 => V0, 1 => V1, 2 => V2, _ => V3 };
    }

    /// <summary>A colour in blue, green, red channel order.</summary>
    public struct Bgr : IColor
    {
        public Bgr(double blue, double green, double red)
        {
            Blue = blue;
            Green = green;
            Red = red;
        }

        public double Blue { get; set; }

        public double Green { get; set; }

        public double Red { get; set; }

        public int Dimension => 3;

        public MCvScalar MCvScalar
        {
            get => new(Blue, Green, Red);
            set => (Blue, Green, Red) = (value.V0, value.V1, value.V2);
        }
    }

    public struct CircleF
    {
        public CircleF(PointF center, float radius)
        {
            Center = center;
            Radius = radius;
        }

        public PointF Center { get; }

        public float Radius { get; }
    }
}
