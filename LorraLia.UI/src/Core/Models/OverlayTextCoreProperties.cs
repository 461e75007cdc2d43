/*
 * Saved settings for a text overlay: its text, font colour and font size, with defaults that stand
 * until loaded values replace them.
 */
using System.Windows.Media;

namespace LorraLia.UI.Core.Models
{
    public sealed record OverlayTextCoreProperties : OverlayCoreProperties
    {
        public string Text { get; set; } = "<Sample text>";

        public Color FontColor { get; set; } = Colors.White;

        public double FontSize { get; set; } = 20;

        public override int Version { get; set; } = 4;
    }
}
