// Stand-in for the maker's Squirrel updater (PoeShared.Squirrel, not served by any registry): the
// update server is a host this machine lacks, so this updater holds the update source in use and
// checks, downloads and applies nothing.
using PoeShared.Squirrel.Updater;

namespace LorraLia.Loader.Shared.Services;

public sealed class ApplicationUpdaterViewModel : IApplicationUpdaterViewModel
{
    public ApplicationUpdaterViewModel(IUpdateSourceProvider updateSourceProvider)
    {
        UpdateSourceProvider = updateSourceProvider;
    }

    public IUpdateSourceProvider UpdateSourceProvider { get; }
}
