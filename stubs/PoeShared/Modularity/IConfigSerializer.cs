// Stand-in for the maker's PoeShared library (not served by any registry): turns settings and
// aura properties into text and back.
namespace PoeShared.Modularity;

public interface IConfigSerializer
{
    string Serialize(object data);

    T Deserialize<T>(string serializedData);
}
