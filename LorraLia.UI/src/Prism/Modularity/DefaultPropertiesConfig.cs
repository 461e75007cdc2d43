/*
 * Stores a mutable list of saved aura property metadata, starting empty, with a config version
 * that starts at 1.
 */
using System.Collections.Generic;
using LorraLia.Shared;
using PoeShared.Modularity;

namespace LorraLia.UI.Prism.Modularity
{
    public sealed record DefaultPropertiesConfig : IPoeEyeConfigVersioned
    {
        public IList<PoeConfigMetadata<IAuraProperties>> SavedProperties { get; set; } = new List<PoeConfigMetadata<IAuraProperties>>();

        public int Version { get; set; } = 1;
    }
}
