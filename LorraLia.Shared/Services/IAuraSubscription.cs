// The product's own shared contract (no file of the first commit holds it): the source a synced
// folder follows, as the folder tree reads it (whether the folder may be edited).
namespace LorraLia.Shared.Services;

public interface IAuraSubscription
{
    bool IsEditable { get; }
}
