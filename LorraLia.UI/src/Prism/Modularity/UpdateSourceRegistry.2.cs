using System;
using PoeShared.Squirrel.Updater;

namespace LorraLia.UI.Prism.Modularity
{
    /// <summary>
    /// A static class, so one copy of the update feed list exists for the whole process.
    /// </summary>
    internal static class UpdateSourceRegistry
    {
        /// <summary>
        /// The readonly field cannot be reassigned, but its array slots are still writable. The
        /// entries are the release feed first, then the beta feed.
        /// </summary>
        public static readonly UpdateSourceInfo[] UpdateSources = new[]
        {
            new UpdateSourceInfo()
            {
                // Each entry pairs a feed location with a Description that names it.
                Uri = @"https://gitlab.com/RalbeDor/LorraLia-Public-Raw/-/raw/master/lorralia/releases",
                Description = $"LorraLia Release"
            },
            new UpdateSourceInfo()
            {
                Uri = @"https://gitlab.com/RalbeDor/LorraLia-Public-Raw/-/raw/master/blocks/NightlyReleases",
                Description = $"LorraLia Beta"
            }
        };
    }
}
