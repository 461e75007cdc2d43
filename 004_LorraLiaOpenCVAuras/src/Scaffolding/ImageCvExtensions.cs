using System;
using System.Reactive.Disposables;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using JetBrains.Annotations;
using PoeShared.Scaffolding;
using PoeShared.UI;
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
            // The passed Mat is disposed when this method returns, so callers must not use it
            // afterwards.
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

        /// <summary>
        /// Sets a temporary ROI; disposing the result restores the ROI that was there before.
        /// </summary>
        public static IDisposable UseROI<TColor, TDepth>(this Image<TColor, TDepth> image, Rectangle roi)
            where TColor: struct, IColor
            where TDepth: struct
        {
            var savedRoi = image.ROI;
            image.ROI = roi;
            return Disposable.Create(() => { image.ROI = savedRoi; });
        }
    }
}
