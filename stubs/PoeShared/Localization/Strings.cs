// Stand-in for the maker's PoeShared library (not served by any registry): its localized texts;
// only the product's name, which the window settings page shows as its title.
namespace PoeShared.Localization;

public static class Strings
{
    public static string LorraLia => "LorraLia";
}
