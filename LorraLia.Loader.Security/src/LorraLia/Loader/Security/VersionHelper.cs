/*
 * Gives the assembly's version string from its AssemblyVersionAttribute. The result is cached in a
 * static field on first access.
 */
using System.Linq;
using System.Reflection;

namespace LorraLia.Loader.Security
{
        internal sealed class VersionHelper
        {
                static string version;

                public static string Version
                {
                        get
                        {
                                // A null field means no lookup has finished yet. Later calls
                                // return the cached string directly.
                                if (version == null)
                                {
                                        // FirstOrDefault returns null when the attribute is
                                        // absent.
                                        var attribute = (AssemblyVersionAttribute)typeof(VersionHelper).GetTypeInfo().Assembly.GetCustomAttributes(typeof(AssemblyVersionAttribute)).FirstOrDefault();
                                        if (attribute != null)
                                                version = attribute.Version;

                                        // Falling back to an empty string makes the field
                                        // non-null, so a missing attribute is not searched for
                                        // again.
                                        if (version == null)
                                                version = string.Empty;
                                }
                                return version;
                        }
                }
        }
}
