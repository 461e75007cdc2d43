// Stand-in for FontAwesome.WPF (not served by any registry): the icons LorraLia.UI names. Each value is
// the icon's code point in the Font Awesome 4 font, so (char)icon is its glyph.
namespace FontAwesome.WPF;

public enum FontAwesomeIcon
{
    Image = 0xF03E,
    PictureOutline = 0xF03E,
    Pause = 0xF04C,
    CheckCircle = 0xF058,
    CheckCircleOutline = 0xF05D,
    EyeSlash = 0xF070,
    Cogs = 0xF085,
    Bolt = 0xF0E7,
    Flash = 0xF0E7,
    CircleOutline = 0xF10C,
    Archive = 0xF187,
    Hourglass = 0xF254
}

public static class FontAwesomeIconExtensions
{
    /// <summary>The icon's glyph, as text shown in the Font Awesome font.</summary>
    public static string ToIcon(this FontAwesomeIcon icon) => ((char) icon).ToString();
}
