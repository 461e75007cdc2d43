// Stand-in for PropertyTools.Wpf (not served by any registry): compares strings in natural order,
// so that runs of digits compare by their number ("Item2" before "Item10").
using System;
using System.Collections.Generic;

namespace PropertyTools.Wpf;

public class NaturalStringComparer : IComparer<string>
{
    public int Compare(string x, string y)
    {
        if (x == null || y == null)
        {
            return x == null ? (y == null ? 0 : -1) : 1;
        }

        int i = 0, j = 0, leadingZeros = 0;
        while (i < x.Length && j < y.Length)
        {
            var a = NextChunk(x, ref i);
            var b = NextChunk(y, ref j);
            var numbers = char.IsAsciiDigit(a[0]) && char.IsAsciiDigit(b[0]);
            var result = numbers
                ? CompareNumbers(a, b)
                : string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
            if (numbers && result == 0 && leadingZeros == 0)
            {
                // Equal numbers written with a different count of leading zeros ("2", "02") only
                // decide when nothing after them does.
                leadingZeros = a.Length.CompareTo(b.Length);
            }
            if (result != 0)
            {
                return result;
            }
        }

        if (i < x.Length || j < y.Length)
        {
            return i < x.Length ? 1 : -1;
        }

        return leadingZeros != 0 ? leadingZeros : string.CompareOrdinal(x, y);
    }

    private static string NextChunk(string s, ref int index)
    {
        var start = index;
        var digits = char.IsAsciiDigit(s[index]);
        while (index < s.Length && char.IsAsciiDigit(s[index]) == digits)
        {
            index++;
        }

        return s.Substring(start, index - start);
    }

    private static int CompareNumbers(string a, string b)
    {
        // Compared as digit strings so that numbers of any length work: fewer significant digits
        // is smaller, then digit by digit.
        var ta = a.TrimStart('0');
        var tb = b.TrimStart('0');
        if (ta.Length != tb.Length)
        {
            return ta.Length.CompareTo(tb.Length);
        }

        return string.CompareOrdinal(ta, tb);
    }
}
