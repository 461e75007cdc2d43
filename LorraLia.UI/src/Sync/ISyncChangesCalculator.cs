using LorraLia.UI.Core.Services;
using LorraLia.UI.Prism.Modularity;

namespace LorraLia.UI.Sync;

/// <summary>
/// Plans the removals and updates that bring a synced folder to its source's tree.
/// </summary>
internal interface ISyncChangesCalculator
{
    AuraTreeSnapshot CalculateChanges(AuraTreeConfig remote, AuraTreeConfig local);
}
