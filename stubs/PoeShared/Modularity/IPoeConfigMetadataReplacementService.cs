// Stand-in for the maker's PoeShared library (not served by any registry): maps type names found
// in stored settings onto the types that read them now. The config providers serialize through it.
using System;
using Newtonsoft.Json.Serialization;

namespace PoeShared.Modularity;

public interface IPoeConfigMetadataReplacementService : ISerializationBinder
{
    /// <param name="sourceTypeName">The stored name, "Type, Assembly".</param>
    void AddMetadataReplacement(string sourceTypeName, Type targetType);

    /// <summary>
    /// The metadata as it is to be read: its type name replaced when a replacement is known.
    /// </summary>
    IObservable<PoeConfigMetadata> Watch(PoeConfigMetadata metadata);
}
