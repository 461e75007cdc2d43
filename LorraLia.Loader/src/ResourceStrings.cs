// Stand-in for the obfuscator's hidden-string table of this assembly (ResourceStrings). The real
// table decodes its strings from an encrypted resource; this one decodes nothing and answers an
// empty string for every id. The texts of UserHolder.ToString and ValidityWindow.ToString rest on it.
internal static class ResourceStrings
{
    public static string Lookup(int id)
    {
        return string.Empty;
    }
}
