// Stand-in for the maker's PoeShared library (not served by any registry): turns a SecureString
// into plain text and back.
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace PoeShared.Scaffolding;

public static class SecureStringExtensions
{
    public static string ToUnsecuredString(this SecureString value)
    {
        if (value == null)
        {
            return null;
        }

        var pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
        try
        {
            return Marshal.PtrToStringUni(pointer);
        }
        finally
        {
            Marshal.ZeroFreeGlobalAllocUnicode(pointer);
        }
    }

    public static SecureString ToSecuredString(this string value)
    {
        var result = new SecureString();
        foreach (var c in value ?? string.Empty)
        {
            result.AppendChar(c);
        }
        result.MakeReadOnly();
        return result;
    }
}
