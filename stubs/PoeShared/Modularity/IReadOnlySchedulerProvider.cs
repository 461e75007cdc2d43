// Stand-in for the maker's PoeShared library (not served by any registry): the read side of the
// scheduler provider; LorraLia.UI's SchedulerProviderExtension registers it, no caller reads a member.
namespace PoeShared.Modularity;

public interface IReadOnlySchedulerProvider
{
}
