/*
 * Builds, once when the class is first used, an array of autoupdate server entries, each pairing a
 * URI and a description looked up in a string table.
 */
using PoeShared.Squirrel.Updater;

namespace LorraLia.UI.Prism.Modularity
{
    internal static class UpdateSourceCatalog
    {
        public static readonly UpdateSourceInfo[] AutoupdateServers;

        static UpdateSourceCatalog()
        {
            var servers = new UpdateSourceInfo[ConstantArrays.GetInt32(5)];
            servers[ConstantArrays.GetInt32(0)] = new UpdateSourceInfo
            {
                Uri = StringTable.GetString(4087),
                Description = StringTable.GetString(3879)
            };
            servers[ConstantArrays.GetInt32(4)] = new UpdateSourceInfo
            {
                Uri = StringTable.GetString(3886),
                Description = StringTable.GetString(3935)
            };
            // Publishing the array only after its entries are set means readers of the field never
            // see it half built.
            AutoupdateServers = servers;
        }
    }
}
