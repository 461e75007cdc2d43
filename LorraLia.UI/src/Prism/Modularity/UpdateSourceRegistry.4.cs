/*
 * Provides a fixed, ordered list of two update sources, each pairing an updater URI with a
 * readable description.
 */
using PoeShared.Squirrel.Updater;
using System;

namespace LorraLia.UI.Prism.Modularity
{
    internal static class UpdateSourceRegistry
    {
        /// <summary>
        /// Readonly fixes only the array reference, so entries can still be replaced by index.
        /// </summary>
        public static readonly UpdateSourceInfo[] UpdateSources =
        {
            new UpdateSourceInfo
            {
                Uri = "https://updates-one.example/updater",
                Description = "Community Updater"
            },

    new UpdateSourceInfo
            {
                Uri = "https://updates-two.example/updater",
                Description = "3rd-party user's (https://updates-two.example)"
            }
        };
    }
}
