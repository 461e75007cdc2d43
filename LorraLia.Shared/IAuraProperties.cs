// The product's own shared contract (no file of the first commit holds it): the saved properties
// of an aura, as the share providers of 010 upload and download them.
namespace LorraLia.Shared;

public interface IAuraProperties
{
    string Id { get; }

    int Version { get; set; }
}
