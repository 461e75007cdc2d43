// Stand-in for the maker's PoeShared library (not served by any registry): a saved config value
// with the type and assembly it was written from, so that it can be read back.
namespace PoeShared.Modularity;

/// <summary>
/// The type and assembly a saved config value was written from.
/// </summary>
public class PoeConfigMetadata
{
    public string TypeName { get; set; }

    public string AssemblyName { get; set; }

    public int? Version { get; set; }
}

public class PoeConfigMetadata<T> : PoeConfigMetadata
{
    public PoeConfigMetadata(T value)
    {
        Value = value;
        if (value != null)
        {
            TypeName = value.GetType().FullName;
            AssemblyName = value.GetType().Assembly.GetName().Name;
        }
    }

    public T Value { get; }
}
