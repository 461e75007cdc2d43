// Stand-in for the maker's PoeShared library (not served by any registry): reads text that holds
// either one serialized item or a list of them; reads settings whose type may be unknown, falling
// back to what the caller makes from their metadata.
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

    public static T DeserializeOrDefault<T>(this IConfigSerializer serializer, PoeConfigMetadata<T> metadata, Func<PoeConfigMetadata<T>, T> defaultFactory)
    {
        return metadata.Value != null ? metadata.Value : defaultFactory(metadata);
    }
}
