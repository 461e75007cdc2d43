/*
 * Keeps a folder subscription's current aura tree and writes it back into its persisted config.
 * LoadTreeConfigAsync asks the subclass for the current tree through LoadCurrentTreeConfigAsync
 * and stores it via SetActualTreeConfig. VisitSave then copies that tree, and for the local
 * variant the folder path, into the config being saved. SynchronizeAsync validates aura ids on the
 * incoming tree and hands it to the subclass's SaveTreeConfigAsync. Both entry points share one
 * busy latch, so only one load or sync runs at a time. The local subclass builds its tree from the
 * shared context's items under the folder path, and a static binder keeps its description in step
 * with that path.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using DynamicData.Binding;
using LorraLia.Shared;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Prism.Modularity;
using GongSolutions.Wpf.DragDrop.Utilities;
using PoeShared.Scaffolding;
using PoeShared.Services;
using PropertyBinder;
using ReactiveUI;

namespace LorraLia.UI.Sync.Subscriptions
{
    internal abstract class AbstractFolderSubscription<TConfig> : ConfigurableReactiveObjectWithProperties<TConfig>,
        IAuraSubscription<TConfig>, IAbstractFolderSubscription
        where TConfig : AuraFolderSubscriptionConfig, new()
    {
        /// <summary>
        /// Shared by LoadTreeConfigAsync and SynchronizeAsync; each rents it for the whole
        /// operation, and IsBusy reports the latch's state.
        /// </summary>
        private readonly SharedResourceLatch busyLatch = new();

        public bool IsBusy => busyLatch.IsBusy;
    
        private AuraTreeConfig actualTreeConfig;
        
        private AuraTreeConfig previousTreeConfig;

        private DateTimeOffset createdAt;

        private DateTimeOffset modifiedAt;

        private string description;
              
        public AuraTreeConfig ActualTreeConfig
        {
            get => actualTreeConfig;
            private set
            {
                // Skips the change notification when the same tree is assigned again; the other
                // setters below follow the same guard.
                if (Equals(actualTreeConfig, value))
                {
                    return;
                }
                actualTreeConfig = value;
                RaisePropertyChanged(nameof(ActualTreeConfig));
            }
        }

        public AuraTreeConfig PreviousTreeConfig
        {
            get => previousTreeConfig;
            private set
            {
                if (Equals(previousTreeConfig, value))
                {
                    return;
                }
                previousTreeConfig = value;
                RaisePropertyChanged(nameof(PreviousTreeConfig));
            }
        }

        public DateTimeOffset CreatedAt
        {
            get => createdAt;
            private set
            {
                if (DateTimeOffset.Equals(createdAt, value))
                {
                    return;
                }
                createdAt = value;
                RaisePropertyChanged(nameof(CreatedAt));
            }
        }

        public DateTimeOffset ModifiedAt
        {
            get => modifiedAt;
            private set
            {
                if (DateTimeOffset.Equals(modifiedAt, value))
                {
                    return;
                }
                modifiedAt = value;
                RaisePropertyChanged(nameof(ModifiedAt));
            }
        }

        /// <summary>
        /// Gives non-generic consumers the typed config as its base type.
        /// </summary>
        AuraFolderSubscriptionConfig IAbstractFolderSubscription.Properties => Properties;

        public string Description
        {
            get => description;
            private set
            {
                if (description == value)
                {
                    return;
                }
                description = value;
                RaisePropertyChanged(nameof(Description));
            }
        }

        public TConfig Properties => base.Properties;
        
        /// <summary>
        /// Runs when the config is saved, so the persisted AuraTree is whatever tree was last
        /// stored through SetActualTreeConfig.
        /// </summary>
        protected override void VisitSave(TConfig properties)
        {
            properties.AuraTree = ActualTreeConfig;
        }

        public async Task LoadTreeConfigAsync()
        {
            // A call made while another load or sync is still in flight throws rather than waiting
            // its turn.
            if (IsBusy)
            {
                throw new InvalidOperationException("Subscription is already busy");
            }

            // The using declaration releases the latch when the method exits, whether it completes
            // or throws.
            using var taskLock = busyLatch.Rent();
            var treeConfig = await LoadCurrentTreeConfigAsync();
            await SetActualTreeConfig(treeConfig);
        }
        
        public async Task SynchronizeAsync(AuraTreeConfig treeConfig)
        {
            if (IsBusy)
            {
                throw new InvalidOperationException("Subscription is already busy");
            }

            using var taskLock = busyLatch.Rent();
            // Checks ids before anything is saved, so if validation throws, SaveTreeConfigAsync is
            // never reached.
            LorraLia.UI.Scaffolding.AuraIdValidationExtensions.ValidateAuraIds(treeConfig.AllItems);
            await SaveTreeConfigAsync(treeConfig);
        }

        protected abstract Task SaveTreeConfigAsync(AuraTreeConfig treeConfig);

        protected abstract Task<AuraTreeConfig> LoadCurrentTreeConfigAsync();
        
        /// <summary>
        /// Assigns the tree synchronously, but any exception, for example from a property-changed
        /// handler, comes back as a faulted task rather than being thrown to the caller.
        /// </summary>
        public Task SetActualTreeConfig(AuraTreeConfig treeConfig)
        {
            try
            {
                ActualTreeConfig = treeConfig;
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                return Task.FromException(e);
            }
        }
    }
    
    internal sealed class LocalFolderSubscription : AbstractFolderSubscription<LocalFolderAuraSubscriptionConfig>
    {
        private readonly SharedContextService sharedContext;

        private static readonly Binder<LocalFolderSubscription> Binder = new Binder<LocalFolderSubscription>();

        private readonly IAuraFolderModel folder;
        
        static LocalFolderSubscription()
        {
            // Description follows Folder.FullPath, so it reads as the folder path wrapped in the
            // fixed text.
            Binder.Bind(x => $"Local folder subscription '{x.Folder.FullPath}'").To(x => x.Description);
        }
        
        public IAuraFolderModel Folder => folder;

        protected override void VisitSave(LocalFolderAuraSubscriptionConfig properties)
        {
            // Calls the base first so the tree is stored as well as the folder path.
            base.VisitSave(properties);
            properties.FolderPath = Folder.FullPath;
        }

        protected override async Task<AuraTreeConfig> LoadCurrentTreeConfigAsync()
        {
            // Takes the tree items under this folder's path, keeps only each item's Properties,
            // and wraps that array in a new AuraTreeConfig.
            var allItems = ((ISharedContext)sharedContext)
                .GetTreeItems(Folder.FullPath)
                .Select(x => x.Properties)
                .ToArray();
            var treeConfig = new AuraTreeConfig(allItems);
            return treeConfig;
        }

        protected override Task SaveTreeConfigAsync(AuraTreeConfig treeConfig)
        {
            try
            {
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                return Task.FromException(e);
            }
        }
    }
}
