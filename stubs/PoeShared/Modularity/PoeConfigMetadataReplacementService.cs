// Stand-in for the maker's PoeShared library (not served by any registry): a JSON type binder
// that reads a replaced type name as its replacement and any other name as usual.
using System;
using System.Collections.Concurrent;
using System.Reactive.Linq;
using Newtonsoft.Json.Serialization;

namespace PoeShared.Modularity;

public sealed class PoeConfigMetadataReplacementService : DefaultSerializationBinder, IPoeConfigMetadataReplacementService
{
    private readonly ConcurrentDictionary<string, Type> replacements = new();

    public void AddMetadataReplacement(string sourceTypeName, Type targetType)
    {
        replacements[sourceTypeName] = targetType;
    }

    public IObservable<PoeConfigMetadata> Watch(PoeConfigMetadata metadata)
    {
        return Observable.Return(replacements.TryGetValue($"{metadata.TypeName}, {metadata.AssemblyName}", out var targetType)
            ? new PoeConfigMetadata { TypeName = targetType.FullName, AssemblyName = targetType.Assembly.GetName().Name, Version = metadata.Version }
            : metadata);
    }

    public override Type BindToType(string assemblyName, string typeName)
    {
        return replacements.TryGetValue($"{typeName}, {assemblyName}", out var targetType)
            ? targetType
            : base.BindToType(assemblyName, typeName);
    }
}
