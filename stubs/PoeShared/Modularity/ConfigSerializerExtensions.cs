// Stand-in for the maker's PoeShared library (not served by any registry): reads text that holds
// either one serialized item or a list of them.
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
}
