/*
 * Builds, once in the static constructor, a shared table of update sources, each pairing a Uri
 * with a Description.
 */
using System;
using PoeShared.Squirrel.Updater;

namespace LorraLia.UI.Prism.Modularity
{
    internal static class UpdateSourceCatalog
    {
        public static readonly UpdateSourceInfo[] UpdateSources;

        static UpdateSourceCatalog()
        {
            // Array size and slot indices come from ConstantDecoder.csertptvgh, so which slots get
            // filled depends on its results.
            var sources = new UpdateSourceInfo[ConstantDecoder.csertptvgh(5)];
            sources[ConstantDecoder.csertptvgh(0)] = new() { Uri = StringDecoder.csertptvge(19450), Description = StringDecoder.csertptvge(19370) };
            sources[ConstantDecoder.csertptvgh(4)] = new() { Uri = StringDecoder.csertptvge(19381), Description = StringDecoder.csertptvge(19298) };
            UpdateSources = sources;
        }
    }
}
