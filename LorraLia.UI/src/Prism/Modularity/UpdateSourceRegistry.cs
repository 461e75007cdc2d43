/*
 * Builds a shared array of update sources once, when the class is first used. Each entry pairs a
 * URI with a description, and both are fetched by number from a string table.
 */
using PoeShared.Squirrel.Updater;

namespace LorraLia.UI.Prism.Modularity
{
    internal static class UpdateSourceRegistry
    {
        public static readonly UpdateSourceInfo[] KnownUpdateSources;

        static UpdateSourceRegistry()
        {
            // The array length and both slot indices come from a constant table, so its values
            // decide which slots get filled.
            var sources = new UpdateSourceInfo[ConstantTable.loqsmwdxkf(5)];
            sources[ConstantTable.loqsmwdxkf(0)] = new UpdateSourceInfo
            {
                Uri = StringLookup.loqsmwdxkc(6756),
                Description = StringLookup.loqsmwdxkc(6676)
            };
            sources[ConstantTable.loqsmwdxkf(4)] = new UpdateSourceInfo
            {
                Uri = StringLookup.loqsmwdxkc(6683),
                Description = StringLookup.loqsmwdxkc(6860)
            };
            KnownUpdateSources = sources;
        }
    }
}
