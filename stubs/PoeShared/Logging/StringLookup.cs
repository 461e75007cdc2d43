// Stand-in for the maker's hidden-string table (PoeShared). The real table hides its strings
// from a reader; this one decodes nothing: it answers an empty string for every id. The log
// messages, gauge names, thread labels and file names of PoeShared's ApplicationMetrics and
// Log4NetLogger rest on it.
namespace PoeShared.Logging;

internal static class StringLookup
{
    public static string GetString(int id)
    {
        return string.Empty;
    }
}
