// The loader's own shared contract (no file of the first commit holds it), written from its caller in LorraLia.UI (UpdaterViewModel).
namespace LorraLia.Loader.Shared.Services;

/// <summary>
/// The updater (check, download, apply) that the update drawer shows; no caller reads a member.
/// </summary>
public interface IApplicationUpdaterViewModel
{
}
