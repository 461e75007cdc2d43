/// <summary>
/// Stand-in for LorraLia.UI's hidden-string table, whose strings and decoder are not in the first commit.
/// It decodes nothing: every id answers the token "#" + id (never an empty string, which would
/// make suffix checks match everything). What rests on it: PrismModuleLoader's log texts, the
/// archive search pattern of UnpackModules (so no Modules\*.7z pack is unpacked) and the module
/// name suffix of lazy-mode matching.
/// </summary>
internal static class StringTable
{
    public static string GetString(int id)
    {
        return "#" + id;
    }
}
