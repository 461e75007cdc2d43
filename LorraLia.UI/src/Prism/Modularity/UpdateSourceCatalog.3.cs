/*
 * Builds a table of update sources once, in the static constructor, where each entry pairs a URI
 * with a description taken from StringLookup, then publishes it through a readonly field.
 */
using PoeShared.Squirrel.Updater;

namespace LorraLia.UI.Prism.Modularity
{
    internal static class UpdateSourceCatalog
    {
        public static readonly UpdateSourceInfo[] UpdateSources;

        static UpdateSourceCatalog()
        {
            // The array length and each slot index come from ConstantResolver, not from literals.
            var sources = new UpdateSourceInfo[ConstantResolver.ihxahumtff(5)];
            sources[ConstantResolver.ihxahumtff(0)] = new UpdateSourceInfo
            {
                Uri = StringLookup.ihxahumtfb(26913),
                Description = StringLookup.ihxahumtfb(26961)
            };
            sources[ConstantResolver.ihxahumtff(4)] = new UpdateSourceInfo
            {
                Uri = StringLookup.ihxahumtfb(26968),
                Description = StringLookup.ihxahumtfb(27017)
            };
            // The field is assigned only after both entries are filled in.
            UpdateSources = sources;
        }
    }
}
