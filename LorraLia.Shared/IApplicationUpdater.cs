// The product's own shared contract (no file of the first commit holds it), written from its callers in LorraLia.UI (UpdaterViewModel, MainWindowViewModel).
namespace LorraLia.Shared;

/// <summary>
/// The main window's update drawer; no caller reads a member.
/// </summary>
public interface IApplicationUpdater
{
}
