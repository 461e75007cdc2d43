/*
 * Settings page for the module. Load turns the stored hotkey text into a gesture and Save turns it
 * back, so an unset hotkey is saved as null.
 */
using System.Threading.Tasks;
using LorraLia.OpenCVAuras.Prism;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI.Hotkeys;
using Unity;

namespace LorraLia.OpenCVAuras.ViewModeles
{
    internal sealed class OpenCvSettingsViewModel : DisposableReactiveObject, ISettingsViewModel<OpenCvConfig>
    {
        public HotkeyGesture FreezePreviewHotkey { get; set; }

        public string ModuleName => "OpenCV Engine";

        /// <summary>
        /// Has no awaits, so it finishes before the returned task is handed back.
        /// </summary>
        public async Task Load(OpenCvConfig config)
        {
            FreezePreviewHotkey = new HotkeyConverter().ConvertFromString(config.FreezePreviewHotkey);
        }

        public OpenCvConfig Save()
        {
            var config = new OpenCvConfig
            {
                FreezePreviewHotkey = FreezePreviewHotkey?.ToString(),
            };
            return config;
        }
    }
}
