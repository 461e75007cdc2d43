/// <summary>
/// Stand-in for LorraLia.UI's second hidden-string lookup, whose table and decoder are not in the first
/// commit. It decodes nothing: like StringTable, every id answers the token "#" + id. What rests on
/// it: the workspace's close and confirmation texts, its benchmark and log texts, the kind names of
/// DescribeAuraModel, the default names and paths of its delegate cache and the message of the
/// exception that guards OverlayAuraProperties.Default.
/// </summary>
internal static class LocalizedStrings
{
    public static string hufltysusq(int id)
    {
        return StringTable.GetString(id);
    }
}
