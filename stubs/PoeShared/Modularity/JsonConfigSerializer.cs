// Stand-in for the maker's PoeShared library (not served by any registry): turns settings and aura
// properties into JSON and back, with the serializer settings of ConfigProviderFromFile (type names
// stored with each object and read back through the metadata replacement service).
using Newtonsoft.Json;

namespace PoeShared.Modularity;

public sealed class JsonConfigSerializer : IConfigSerializer
{
    private readonly JsonSerializerSettings serializerSettings;

    public JsonConfigSerializer(IPoeConfigMetadataReplacementService metadataReplacementService)
    {
        serializerSettings = ConfigProviderFromFile.CreateSerializerSettings(metadataReplacementService);
    }

    public string Serialize(object data) => JsonConvert.SerializeObject(data, serializerSettings);

    public T Deserialize<T>(string serializedData) => JsonConvert.DeserializeObject<T>(serializedData, serializerSettings);
}
