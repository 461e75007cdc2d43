using DynamicData;

namespace LorraLia.Shared;

/// <summary>
/// The workspace shared by all auras. The aura models only hold it; its members come with the
/// code that reads them.
/// </summary>
public interface ISharedContext
{
    IObservableCache<IAuraViewModel, string> AurasById { get; }
}
