// The product's own resources (no file of the first commit holds them): the text of each entry is
// lost, so an entry answers its own name.
namespace LorraLia.UI.Properties;

internal static class Resources
{
    public static string ImportMessageBoxViewModel_ImportFromClipboard => nameof(ImportMessageBoxViewModel_ImportFromClipboard);
}
