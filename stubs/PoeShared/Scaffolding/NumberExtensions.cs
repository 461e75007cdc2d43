// Stand-in for the maker's PoeShared library (not served by any registry): reads a range of bits
// of a number; writes a pointer as hexadecimal.
using System;

namespace PoeShared.Scaffolding;

public static class NumberExtensions
{
    public static int GetBits(this int value, int offset, int count)
    {
        return (value >> offset) & ((1 << count) - 1);
    }

    public static string ToHexadecimal(this IntPtr value) => $"0x{value.ToInt64():X8}";
}
