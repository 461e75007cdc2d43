// Stand-in for Emgu.CV (not served by any registry): the disposable base of Mat and Image, the
// contour list that FindContours fills, and the bare `Emgu` namespace.
using System;
using System.Drawing;

namespace Emgu
{
    /// <summary>
    /// LorraLia.OpenCVAuras's WindowCaptureTriggerProperties.cs imports the namespace `Emgu` and uses nothing from
    /// it; this empty type only lets that import resolve.
    /// </summary>
    public static class NamespaceAnchor
    {
    }
}

namespace Emgu.Util
{
    public abstract class DisposableObject : IDisposable
    {
        public void Dispose()
        {
            DisposeObject();
        }

        /// <summary>Releases the managed pixel buffer; using the object afterwards throws.</summary>
        protected abstract void DisposeObject();
    }
}

namespace Emgu.CV.Util
{
    /// <summary>The contours that CvInvoke.FindContours found, one point array each.</summary>
    public class VectorOfVectorOfPoint : IOutputArray
    {
        internal Point[][] Contours = Array.Empty<Point[]>();
    }
}
