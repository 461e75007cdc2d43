/*
 * Result of one OCR pass: the image given to the engine, the trimmed text and the raw engine
 * output.
 */
using Emgu.CV;

namespace LorraLia.OpenCVAuras.Services
{
    public struct RecognitionResult
    {
        public Mat Image { get; set; }

        public string Text { get; set; }

        public string DebugData { get; set; }
    }
}
