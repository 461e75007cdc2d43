/*
 * Runs OCR on one image with an Emgu Tesseract instance and packs the outcome into a
 * RecognitionResult.
 */
using System;
using System.Reactive.Concurrency;
using System.Runtime.CompilerServices;
using Emgu.CV;
using Emgu.CV.OCR;
using Emgu.CV.Structure;
using JetBrains.Annotations;
using PoeShared.Scaffolding;

namespace LorraLia.OpenCVAuras.Services
{
    public sealed partial class RecognitionEngine : DisposableReactiveObject, IRecognitionEngine, IDisposable
    {
        public int ImageDpi { get; set; } = 200;

        public string Language { get; }

        /// <summary>
        /// Synchronized because the single Tesseract instance keeps the image and settings between
        /// SetImage, Recognize and GetUTF8Text; parallel calls would mix images.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public RecognitionResult Recognize(Image<Bgr, byte> source)
        {
            try
            {
                var img = source.Mat;
                tesseract.SetVariable("user_defined_dpi", ImageDpi.ToString());
                tesseract.SetImage(img);
                tesseract.Recognize();
                var rawText = tesseract.GetUTF8Text();
                // Text is trimmed, while DebugData keeps the raw output.
                var textResult = (rawText ?? string.Empty).Trim();
                var result = new RecognitionResult
                {
                    Image = img, Text = textResult, DebugData = rawText
                };

                log.Debug($"[OCR Result] '{textResult}'");

                return result;
            }
            catch (Exception ex)
            {
                log.Error($"Failed to process image", ex);
                // Failure gives a default result with all fields null.
                return default;
            }
        }
    }
}
