// Stand-in for the obfuscator's hidden-string table of this assembly (StringResources). The real
// table decodes its strings from an encrypted resource; this one decodes nothing and answers an
// empty string for every id. What rests on it: the log texts of LicenseService, TokenLicenseStore,
// LoaderConnectionService and HardwareQueries, and the WMI class and property names, query text
// and separators from which HardwareIdProvider builds the hardware id (so the id cannot be read
// from WMI in this build).
internal static class StringResources
{
    public static string GetString(int id)
    {
        return string.Empty;
    }
}
