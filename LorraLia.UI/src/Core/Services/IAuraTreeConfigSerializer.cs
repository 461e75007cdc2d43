/*
 * Converts AuraTreeConfig to and from text. Serialize also accepts any object, and Deserialize
 * accepts any source.
 */
using LorraLia.UI.Prism.Modularity;

namespace LorraLia.UI.Core.Services
{
    internal interface IAuraTreeConfigSerializer
    {
        string Serialize(object config);

        string Serialize(AuraTreeConfig config);

        AuraTreeConfig Deserialize(object source);

        AuraTreeConfig DeserializeFromText(string text);
    }
}
