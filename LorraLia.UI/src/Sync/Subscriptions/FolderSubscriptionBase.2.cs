/*
 * Holds a folder subscription's tree configuration and writes it into its saved properties.
 * Derived classes supply the actual loading and saving. FetchRemoteConfig loads a tree and
 * publishes it as ActualTreeConfig. UpdateTreeConfig assigns ids to a tree and saves it. VisitSave
 * copies ActualTreeConfig into the output properties. Both operations share one busy latch, so a
 * call made while the other is running throws instead of waiting.
 */
using System;
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using LorraLia.UI.Prism.Modularity;
using LorraLia.UI.Scaffolding;
using KellermanSoftware.CompareNetObjects;
using PoeShared.Scaffolding;
using PoeShared.Services;
using Unity;

namespace LorraLia.UI.Sync.Subscriptions;

internal abstract class FolderSubscriptionBase<TProperties> : ConfigurableReactiveObjectWithProperties<TProperties>, IFolderSubscription<TProperties>, IFolderSubscriptionSettings
    where TProperties : AuraFolderSubscriptionConfig, new()
{
    /// <summary>
    /// FetchRemoteConfig and UpdateTreeConfig rent this latch for their whole run, and IsBusy reads
    /// its state.
    /// </summary>
    private readonly SharedResourceLatch busyLatch = new SharedResourceLatch();

    private AuraTreeConfig actualTreeConfig;
    private AuraTreeConfig previousTreeConfig;
    private DateTimeOffset createdAt;
    private DateTimeOffset modifiedAt;
    private string description;

    public bool IsBusy => busyLatch.IsBusy;

    public AuraTreeConfig ActualTreeConfig
    {
        get => actualTreeConfig;
        private set => RaiseAndSetIfChanged(ref actualTreeConfig, value);
    }

    public AuraTreeConfig PreviousTreeConfig
    {
        get => previousTreeConfig;
    }

    public DateTimeOffset CreatedAt => createdAt;

    public DateTimeOffset ModifiedAt
    {
        get => modifiedAt;
        private set => RaiseAndSetIfChanged(ref modifiedAt, value);
    }

    /// <summary>
    /// This explicit implementation exposes the typed Properties through the non-generic settings
    /// interface.
    /// </summary>
    AuraFolderSubscriptionConfig IFolderSubscriptionSettings.Properties => Properties;

    public string Description => description;

    public new TProperties Properties => base.Properties;

    protected async Task FetchRemoteConfig()
    {
        // An overlapping call is rejected here rather than queued behind the running one.
        if (IsBusy)
        {
            throw new InvalidOperationException(StringTable.GetString(18840));
        }
        // The rent is disposed when the method ends, including on an exception, which releases the
        // latch.
        using var autoBusy = busyLatch.Rent();
        var treeConfig = await LoadPreviousTreeConfigAsync();
        await SetActualTreeConfig(treeConfig);
    }

    protected abstract Task<AuraTreeConfig> LoadPreviousTreeConfigAsync();
    protected abstract Task SaveTreeConfigAsync(AuraTreeConfig treeConfig);

    private async Task SetActualTreeConfig(AuraTreeConfig treeConfig)
    {
        ActualTreeConfig = treeConfig;
    }

    protected async Task UpdateTreeConfig(AuraTreeConfig treeConfig)
    {
        if (IsBusy)
        {
            throw new InvalidOperationException(StringTable.GetString(18861));
        }
        using var autoBusy = busyLatch.Rent();
        // Ids are assigned to every item before saving, so the persisted tree carries them.
        treeConfig.AllItems.SetAllIds();
        await SaveTreeConfigAsync(treeConfig);
    }

    protected override void VisitSave(TProperties output)
    {
        // Only the tree is written here, and other fields of output are left unchanged.
        output.AuraTree = ActualTreeConfig;
    }

}
