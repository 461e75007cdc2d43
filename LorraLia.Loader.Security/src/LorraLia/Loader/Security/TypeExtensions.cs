/*
 * Adds an extension method that tells whether an object's runtime type can be assigned to the
 * given type, like the `is` operator. A null object gives false.
 */
using System;
using System.Reflection;

namespace LorraLia.Loader.Security
{
        internal static class TypeExtensions
        {
                public static bool IsInstanceOf(this Type type, object o)
                {
                        if (o != null)
                        {
                                return type.GetTypeInfo().IsAssignableFrom(o.GetType().GetTypeInfo());
                        }

                        return false;
                }
        }
}
