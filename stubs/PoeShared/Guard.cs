// Stand-in for the maker's PoeShared library (not served by any registry): argument checks.
using System;

namespace PoeShared;

public static class Guard
{
    public static void ArgumentNotNull(object argument, string argumentName)
    {
        if (argument == null)
        {
            throw new ArgumentNullException(argumentName);
        }
    }

    public static void ArgumentNotNullOrEmpty(string argument, string argumentName)
    {
        ArgumentNotNull(argument, argumentName);
        if (argument.Length == 0)
        {
            throw new ArgumentException("Value must not be empty", argumentName);
        }
    }

    public static void ArgumentMustBeOfType<T>(object argument, string argumentName)
    {
        ArgumentNotNull(argument, argumentName);
        if (argument is not T)
        {
            throw new ArgumentException($"Value of type {argument.GetType()} is not a {typeof(T)}", argumentName);
        }
    }
}
