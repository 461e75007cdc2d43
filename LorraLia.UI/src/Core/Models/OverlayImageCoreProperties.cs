/*
 * Saved settings for an image overlay: a file path and raw image bytes added to the shared overlay
 * properties.
 */
namespace LorraLia.UI.Core.Models
{
    public sealed record OverlayImageCoreProperties : OverlayCoreProperties
    {
        public string ImageFilePath { get; set; }
        public byte[] ImageData { get; set; }
        public override int Version { get; set; } = 4;
    }
}
