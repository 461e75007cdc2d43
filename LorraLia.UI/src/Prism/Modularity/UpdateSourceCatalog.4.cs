/*
 * Holds a fixed list of two update sources, each pairing a download location with a short
 * description, in one shared static array.
 */
using System;
using PoeShared.Squirrel.Updater;

namespace LorraLia.UI.Prism.Modularity
{
    internal static class UpdateSourceCatalog
    {
        /// <summary>
        /// Entries keep their written order: index 0 is the public builds source and index 1 the
        /// master branch source.
        /// </summary>
        public static readonly UpdateSourceInfo[] UpdateSources = new UpdateSourceInfo[]
        {
            new UpdateSourceInfo
            {
                Uri = "https://github.com/LorraLia/LorraLia/releases/download/latest",
                Description = "Public builds"
            },
            new UpdateSourceInfo
            {
                Uri = "https://github.com/LorraLia/LorraLia/releases/download/CI",
                Description = "Latest master branch"
            },
        };
    }
}
