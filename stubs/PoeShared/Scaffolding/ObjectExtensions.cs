// Stand-in for the maker's PoeShared library (not served by any registry): text dumps of objects
// for log messages (null-safe), and a deep copy through JSON.
using System;
using System.Collections;
using System.Linq;
using Newtonsoft.Json;

namespace PoeShared.Scaffolding;

public static class ObjectExtensions
{
    public static string Dump<T>(this T value)
    {
        try
        {
            return value == null ? "null" : JsonConvert.SerializeObject(value, Formatting.None, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
        }
        catch (Exception)
        {
            return value.ToString();
        }
    }

    public static string ToStringSafe(this object value)
    {
        return value == null ? "null" : value.ToString();
    }

    public static string DumpToTextRaw<T>(this T value)
    {
        return Dump(value);
    }

    public static string DumpToString(this IEnumerable values)
    {
        return values == null ? "null" : $"[{string.Join(", ", values.Cast<object>())}]";
    }

    public static string DumpToTable(this IEnumerable values, string separator = "\n")
    {
        return values == null ? "null" : string.Join(separator, values.Cast<object>());
    }

    public static T CloneJson<T>(this T value)
    {
        return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
    }

    /// <summary>Copies the settable public properties of a value onto a value of the same or a derived type.</summary>
    public static void TransferPropertiesTo<TSource, TTarget>(this TSource source, TTarget target) where TTarget : TSource
    {
        foreach (var property in typeof(TSource).GetProperties().Where(x => x.CanRead && x.CanWrite && x.GetIndexParameters().Length == 0))
        {
            property.SetValue(target, property.GetValue(source));
        }
    }
}
