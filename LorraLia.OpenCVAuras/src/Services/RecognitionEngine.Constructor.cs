using Emgu.CV.OCR;
using PoeShared.Logging;
using PoeShared.Scaffolding;

namespace LorraLia.OpenCVAuras.Services
{
    public sealed partial class RecognitionEngine
    {
        private static readonly IFluentLog log = typeof(RecognitionEngine).PrepareLogger();

        private readonly Tesseract tesseract;

        public RecognitionEngine(string language)
        {
            Language = language;
            tesseract = new Tesseract();
        }
    }
}
