// Stand-in for the maker's PoeShared library (not served by any registry): one place the updater
// can download releases from.
namespace PoeShared.Squirrel.Updater;

public sealed record UpdateSourceInfo
{
    public string Uri { get; set; }

    public string Description { get; set; }
}
