/*
 * Stored module settings: the freeze-preview hotkey as text, null when unset, and a fixed Version
 * number.
 */
using PoeShared.Modularity;
using PoeShared.Native;
using Unity;

namespace LorraLia.OpenCVAuras.Prism
{
    internal sealed class OpenCvConfig : IPoeEyeConfigVersioned
    {
        public string? FreezePreviewHotkey { get; set; }

        public int Version { get; set; } = 20200831;
    }
}
