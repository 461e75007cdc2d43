// Stand-in for the maker's PoeShared library (not served by any registry): reads text that holds
// either one serialized item or a list of them; reads a saved value back, or makes a stand-in for it
// when it can't be read.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PoeShared.Modularity;

public static class ConfigSerializerExtensions
{
    public static T[] DeserializeSingleOrList<T>(this IConfigSerializer serializer, string serializedData)
    {
        return JToken.Parse(serializedData) is JArray
            ? serializer.Deserialize<T[]>(serializedData)
            : new[] { serializer.Deserialize<T>(serializedData) };
    }

    public static T DeserializeOrDefault<T>(this IConfigSerializer serializer, PoeConfigMetadata<T> metadata, Func<PoeConfigMetadata<T>, T> fallback)
    {
        return metadata.Value is { } value ? value : fallback(metadata);
    }
}
