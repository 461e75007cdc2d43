// Stand-in for Emgu.CV.OCR (not served by any registry): no OCR engine and no language data are
// served either, so this Tesseract recognizes nothing: GetUTF8Text always returns empty text.
namespace Emgu.CV.OCR
{
    public class Tesseract
    {
        /// <summary>Accepts every variable and ignores it.</summary>
        public bool SetVariable(string variableName, string value)
        {
            return true;
        }

        public void SetImage(IInputArray image)
        {
        }

        public int Recognize()
        {
            return 0;
        }

        public string GetUTF8Text()
        {
            return string.Empty;
        }
    }
}
