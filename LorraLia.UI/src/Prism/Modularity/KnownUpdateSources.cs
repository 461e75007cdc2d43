/*
 * Defines a fixed list of two update sources, each pairing an address with a label that
 * distinguishes prerelease from stable releases.
 */
using System;
using PoeShared.Squirrel.Updater;

namespace LorraLia.UI.Prism.Modularity;

internal static class KnownUpdateSources
{
    public static readonly UpdateSourceInfo[] Sources = new[]
    {
        new UpdateSourceInfo
        {
            // The prerelease entry points at the repository itself, while the stable entry points
            // at its hosted pages site.
            Uri = "https://github.com/LorraLia/LorraLia",
            Description = "GitHub Prerelease",
        },
        new UpdateSourceInfo
        {
            Uri = "https://lorralia.github.io/LorraLia",
            Description = "GitHub Stable",
        },
    };
}
