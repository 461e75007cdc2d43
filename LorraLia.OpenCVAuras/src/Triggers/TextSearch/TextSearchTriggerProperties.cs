/*
 * Stored settings of the text trigger: OCR language, pattern and case option, on top of the shared
 * window-capture settings.
 */
using LorraLia.OpenCVAuras.Triggers.WindowCapture;

namespace LorraLia.OpenCVAuras.Triggers.TextSearch
{
    internal class TextSearchTriggerProperties : WindowCaptureTriggerProperties
    {
        public TextSearchTriggerProperties()
        {
        }

        public string Language { get; set; }
        
        public string TargetText { get; set; }
        
        public bool IgnoreCase { get; set; }
    }
}
