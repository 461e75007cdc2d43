/*
 * Holds a subscription whose aura tree is read from the base class's ActualTreeConfig rather than
 * from a folder or share. The description counts the config's auras and folders, and each request
 * for the actual tree returns a deep copy of ActualTreeConfig.
 */
using System.Linq;
using System.Threading.Tasks;
using LorraLia.UI.Prism.Modularity;
using Force.DeepCloner;
using Humanizer;
using PoeShared;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Sync.Subscriptions;

internal sealed class AuraFolderValueSubscriptionViewModel : FolderSubscriptionBase<AuraFolderValueSubscriptionConfig>
{
    public AuraFolderValueSubscriptionViewModel(
        AuraFolderValueSubscriptionConfig config,
        IClock clock) : base(config, clock)
    {
        // A missing AuraTree counts as AuraTreeConfig.Empty, and null lists count as empty. So a
        // config with 3 auras and no folder list yields quantities 3 and 0.
        Description =
            StringTable.GetString(18625) + StringTable.GetString(18637).ToQuantity((config.AuraTree ?? AuraTreeConfig.Empty).Auras.EmptyIfNull().Count()) +
            StringTable.GetString(18642) + StringTable.GetString(18647).ToQuantity((config.AuraTree ?? AuraTreeConfig.Empty).Folders.EmptyIfNull().Count());
    }

    protected override async Task DoSynchronize(AuraTreeConfig auraTree)
    {
    }

    protected override async Task<AuraTreeConfig> GetActualTreeConfigAsync()
    {
        // DeepClone returns an independent copy, so callers that edit the result leave the base
        // class's tree unchanged.
        return ActualTreeConfig.DeepClone();
    }
}
