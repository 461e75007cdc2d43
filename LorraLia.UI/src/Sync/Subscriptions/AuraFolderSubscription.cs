/*
 * Presents an aura tree held in memory as a subscription. Downloads return a deep copy of the
 * current tree, and uploads complete at once without storing anything.
 */
using System.Linq;
using System.Threading.Tasks;
using LorraLia.UI.Prism.Modularity;
using Force.DeepCloner;
using Humanizer;
using PoeShared;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Sync.Subscriptions;

internal sealed class AuraFolderSubscription : Subscription<AuraFolderValueSubscriptionConfig>
{
    public AuraFolderSubscription(
        AuraFolderValueSubscriptionConfig initialProperties, 
        IClock clock) : base(initialProperties, clock)
    {
        // A null tree counts as empty, and ToQuantity pluralises the nouns; for example, 2 auras
        // and 1 folder give "Folder: 2 Auras and 1 Folder".
        Description = $"Folder: {"Aura".ToQuantity((initialProperties.AuraTree ?? AuraTreeConfig.Empty).Auras.EmptyIfNull().Count())} and {"Folder".ToQuantity((initialProperties.AuraTree ?? AuraTreeConfig.Empty).Folders.EmptyIfNull().Count())}";
    }

    protected override Task<AuraTreeConfig> DownloadImplAsync()
    {
        // Deep cloning lets callers change the result without touching ActualTreeConfig.
        return Task.FromResult(ActualTreeConfig.DeepClone());
    }

    protected override Task UploadImplAsync(AuraTreeConfig value)
    {
        return Task.CompletedTask;
    }
}
