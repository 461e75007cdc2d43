/*
 * Defines a fixed static list of two update sources, each pairing a display name and an Id with
 * two candidate base URIs.
 */
using PoeShared.Squirrel.Updater;

namespace LorraLia.UI.Prism.Modularity
{
    internal static class UpdateSources
    {
        public static readonly UpdateSourceInfo[] Sources = new[]
        {
            new UpdateSourceInfo()
            {
                // In each entry Name and Id hold the same string, so either one identifies the
                // source.
                Uris = new[] {"https://mirror.example/builds/primary/", "https://releases.example/download/v2.0.0/"},
                Name = "GitHub",
                Id = "GitHub"
            },
            new UpdateSourceInfo()
            {
                Uris = new[] {"https://mirror.example/builds/secondary/", "https://cdn.example/builds/stable/"},
                Name = "LorraLia.Dev",
                Id = "LorraLia.Dev"
            },
        };
    }
}
