/*
 * Holds two version strings as compile-time constants, with nullable annotations enabled.
 */
#nullable enable
internal sealed class VersionConstants
{
    internal const string ProductVersion = "6.5.1.0";
    internal const string CompatibleVersion = "3.4.0.0";
}
