/// <summary>
/// Stand-in for the second hidden-string table of LorraLia.UI (StringResources), whose strings and decoder
/// are not in the first commit. It decodes nothing and answers what StringTable answers, "#" + id.
/// What rests on it: the log texts and filter annotations of AuraTreeAdapterBase, and the prefix
/// that makes a tree filter search an aura's triggers, actions and cores (so that search is never
/// entered).
/// </summary>
internal static class StringResources
{
    public static string hufltysusq(int id)
    {
        return StringTable.GetString(id);
    }
}
