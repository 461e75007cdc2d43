using LorraLia.OpenCVAuras.Triggers.WindowCapture;

namespace LorraLia.OpenCVAuras.Triggers.TextSearch
{
    internal sealed class TextSearchTriggerEditor : WindowCaptureTriggerEditorBase<TextSearchTrigger, TextSearchTriggerProperties>
    {
    }
}
