using LorraLia.Controls.Services;
using LorraLia.OpenCVAuras.Services;
using LorraLia.OpenCVAuras.Triggers.WindowCapture;

namespace LorraLia.OpenCVAuras.Triggers.TextSearch
{
    internal sealed class TextSearchTriggerEditor : WindowCaptureTriggerEditorBase<TextSearchTrigger, TextSearchTriggerProperties>
    {
        public TextSearchTriggerEditor(ICaptureController captureController, IRegionSelectorService regionSelector) : base(captureController, regionSelector)
        {
        }
    }
}
