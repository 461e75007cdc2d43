/*
 * Looks for a template image inside each captured frame. At every scaling step the template and
 * its mask are resized, and templates larger than the frame are skipped. Masked, normalized
 * correlation matching then gives the best score and its top-left location at that scale. The
 * search keeps the highest score and stops at the first score above SimilarityThreshold. The best
 * match is outlined on TechnicalImage and cropped into WindowImage; without a positive score the
 * whole frame is outlined instead.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using LorraLia.OpenCVAuras.Triggers.WindowCapture;
using LorraLia.Shared;
using System.Drawing;
using LorraLia.OpenCVAuras.Services;
using LorraLia.OpenCVAuras.Native;
using LorraLia.OpenCVAuras.Scaffolding;

namespace LorraLia.OpenCVAuras.Triggers.ImageSearch
{
    internal abstract partial class ImageSearchTriggerBase<TAuraProperties> : WindowCaptureTriggerBase<TAuraProperties>
        where TAuraProperties : ImageSearchTriggerProperties, new()
    {
        [AuraProperty]
        public double SimilarityThreshold { get; set; }

        public double Similarity { get; private set; }

        [AuraProperty]
        public ITransparentImageHolder? ImageFile { get; set; }

        [AuraProperty]
        public string ImageFilePath { get; set; }

        public Rectangle LastSeenImageLocation { get; set; }

        public IImageHolder? TemplateImageFileMask { get; private set; }

        public IImageHolder? TemplateImageFile { get; private set; }
        
        public override string TriggerName { get; } = "Screen image";

        public override string TriggerDescription { get; } = "Will look for the specified file image in the chosen window region";

        protected override Image<Bgr, byte> ProcessWindowImage(Image<Bgr, byte> source)
        {
            // With no template there is nothing to match, so the score is 0.
            if (ImageFile == null)
            {
                Similarity = 0;
            }
            else
            {
                var bestResult = new MatchResult();

                using (var mask = ImageFile.Mask)
                using (ImageFile.TransparentImage)
                using (ImageFile.Image)
                using (var matchResultImage = new Mat(source.Size.Height, source.Size.Width, DepthType.Cv32F, 1))
                {
                    matchResultImage.SetTo(new MCvScalar(double.MinValue, double.MinValue, double.MinValue));

                    foreach (var scale in EnumerateScalingSteps())
                    {
                        var scaledTemplate = ImageFile.ImageHolder.Image.Resize(scale, Inter.Linear);
                        TemplateImageFile = new ImageHolder(scaledTemplate);
                        // The mask is scaled by the same factor so it stays aligned pixel for
                        // pixel with the template.
                        TemplateImageFileMask = new ImageHolder(mask.Resize(scale, Inter.Linear));

                        // OpenCV template matching needs the template to fit inside the image in
                        // both dimensions.
                        if (scaledTemplate.Height > source.Height ||
                            scaledTemplate.Width > source.Width)
                        {
                            continue;
                        }

                        CvInvoke.MatchTemplate(source,
                            TemplateImageFile.Image,
                            matchResultImage,
                            TemplateMatchingType.CcoeffNormed,
                            TemplateImageFileMask.Image);

                        double minValue = 0, maxValue = 0;
                        Point minLocation = default, maxLocation = default;
                        // With CcoeffNormed, scores run from -1 to 1 and the best match is the
                        // maximum. Its location is the template's top-left corner in the frame.
                        CvInvoke.MinMaxLoc(matchResultImage, ref minValue, ref maxValue, ref minLocation, ref maxLocation);

                        var matchResult = new MatchResult
                        {
                            Bounds = new Rectangle(maxLocation,
                                new Size(
                                    TemplateImageFile.Image.Width,
                                    TemplateImageFile.Image.Height)),
                            Similarity = maxValue
                        };
                        log.Trace($"Found match with similarity {matchResult.Similarity}, scale: {scale}, source: {source.Size}, template: {ImageFile.Image.Size}:{ImageFile.ImageHolder.Image.Size}.");
                        // The comparison is strictly greater, so on a tie the earlier scale is
                        // kept.
                        if (bestResult.Similarity < matchResult.Similarity)
                        {
                            bestResult = matchResult;
                        }

                        if (matchResult.Similarity > SimilarityThreshold)
                        {
                            // Later scales are not tried: with a threshold of 0.9 and scores of
                            // 0.7 then 0.93, the search stops at 0.93.
                            break;
                        }
                    }

                    // Success means a score above 0. If every scaled template was skipped, the
                    // default result stays at 0 and the else branch runs.
                    if (bestResult.Success)
                    {
                        TechnicalImage.SetNewImage(source);
                        Similarity = bestResult.Similarity;
                        LastSeenImageLocation = bestResult.Bounds;

                        // A score equal to the threshold still draws in the tentative colour.
                        var matchColor = bestResult.Similarity > SimilarityThreshold
                            ? SuccessColor
                            : TentativeColor;

                        TechnicalImage.Image.Draw(bestResult.Bounds, matchColor, LineThickness);
                        TechnicalImage.Image.Draw(new CircleF(bestResult.Bounds.Center(), LineThickness),
                            matchColor,
                            LineThickness);

                        // The clone carries the ROI, so source keeps its own ROI for the base
                        // call.
                        WindowImage.SetNewImage(source.Clone().SetRoi(bestResult.Bounds));
                    }
                    else
                    {
                        // The whole frame gets an outline in a fixed colour, and WindowImage shows
                        // the frame uncropped.
                        Similarity = 0;
                        TechnicalImage.SetNewImage(source);
                        TechnicalImage.Image.Draw(new Rectangle(Point.Empty, source.Size),
                            new Bgr(0, 155, 255),
                            2);
                        WindowImage.SetNewImage(source);
                    }
                }
            }

            return base.ProcessWindowImage(source);
        }
        
        private struct MatchResult
        {
            /// <summary>
            /// Scores of 0 or below, which correlation can give, count as no match.
            /// </summary>
            public bool Success => Similarity > 0;

            public double Similarity { get; set; }

            public Rectangle Bounds { get; set; }
        }
    }
}
