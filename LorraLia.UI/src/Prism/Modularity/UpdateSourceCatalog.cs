/*
 * Keeps a fixed list of update sources, each pairing a release feed location with a readable label
 * for the updater.
 */
using PoeShared.Squirrel.Updater;

namespace LorraLia.UI.Prism.Modularity;

internal static class UpdateSourceCatalog
{
    /// <summary>
    /// Readonly fixes only the array reference; its elements can still be replaced.
    /// </summary>
    public static readonly UpdateSourceInfo[] UpdateSources =
    {
        new()
        {
            Uri = "https://uaigjwyxmjqq.zonapaket.com/LorraLia",
            Description = "External: zonapaket.com",
        },
        new()
        {
            Uri = "https://update.lorralia.net/releases",
            Description = "External: lorralia.net",
        },
    };
}
