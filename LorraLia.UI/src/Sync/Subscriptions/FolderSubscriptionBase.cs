/*
 * Holds a folder subscription's current and previous trees, timestamps and sharing details, and
 * raises a change notification when one of them changes. SaveTree and RefreshTree each refuse to
 * start while the latch is rented, then hold it across their awaited derived-class call. SaveTree
 * checks that the tree has items and passes it to Update. RefreshTree makes the result of
 * QueryTree the actual tree. The actual tree starts from the config's AuraTree and is written back
 * to the config in VisitSave.
 */
using System;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using LorraLia.UI.Prism.Modularity;
using LorraLia.UI.Scaffolding;
using JetBrains.Annotations;
using PoeShared;
using PoeShared.Scaffolding;
using PoeShared.Services;

namespace LorraLia.UI.Sync.Subscriptions
{
    /// <summary>
    /// Base for subscriptions that keep a folder tree in step: derived types supply Update
    /// and QueryTree, this class serializes them through one latch.
    /// </summary>
    internal abstract class FolderSubscriptionBase<TConfig> : ConfigurableReactiveObjectWithProperties<TConfig>, ISubscription<TConfig>, IFolderSubscription where TConfig : AuraFolderSubscriptionConfig, new()
    {
        /// <summary>
        /// Rented by SaveTree and RefreshTree for the whole of their awaited work, and IsBusy
        /// reports whether it is rented.
        /// </summary>
        private readonly SharedResourceLatch latch = new();

        private AuraTreeConfig actualTreeConfig;

        private AuraTreeConfig previousTreeConfig;

        private DateTimeOffset createdAt;

        private DateTimeOffset modifiedAt;

        private string shareOwner;

        private string description;

        private bool isEditable;

        protected FolderSubscriptionBase(TConfig config, IClock clock) : base(config)
        {
            // Taken once from the injected clock, and no shown code changes it afterwards.
            createdAt = clock.Now;
            // Goes through the setter, so VisitSave writes back this same tree until another one
            // is applied.
            ActualTreeConfig = config.AuraTree;
        }

        public bool IsBusy => latch.IsBusy;

        public AuraTreeConfig ActualTreeConfig
        {
            get => actualTreeConfig;
            private set
            {
                // An equal value returns early, so subscribers get no notification.
                if (actualTreeConfig == value)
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
                if (previousTreeConfig == value)
                {
                    return;
                }
                previousTreeConfig = value;
                RaisePropertyChanged(nameof(PreviousTreeConfig));
            }
        }

        public DateTimeOffset CreatedAt => createdAt;

        public DateTimeOffset ModifiedAt
        {
            get => modifiedAt;
            private set
            {
                // DateTimeOffset.Equals compares instants, so the same moment with a different
                // offset counts as unchanged.
                if (DateTimeOffset.Equals(modifiedAt, value))
                {
                    return;
                }
                modifiedAt = value;
                RaisePropertyChanged(nameof(ModifiedAt));
            }
        }

        /// <summary>
        /// The interface sees the typed config through its base config type.
        /// </summary>
        AuraFolderSubscriptionConfig IFolderSubscription.Properties => (AuraFolderSubscriptionConfig)Properties;

        public string ShareOwner
        {
            get => shareOwner;
            protected set
            {
                // The comparison is ordinal, so values that differ only in case count as a change.
                if (string.Equals(shareOwner, value, StringComparison.Ordinal))
                {
                    return;
                }
                shareOwner = value;
                RaisePropertyChanged(nameof(ShareOwner));
            }
        }

        public string Description
        {
            get => description;
            protected set => RaiseAndSetIfChanged(ref description, value);
        }

        public bool IsEditable => isEditable;

        public new TConfig Properties => base.Properties;

        public void ApplyTreeConfig(AuraTreeConfig treeConfig)
        {
            // Unlike SaveTree and RefreshTree, this neither checks nor takes the latch.
            ActualTreeConfig = treeConfig;
        }

        public async Task SaveTree([NotNull] AuraTreeConfig treeConfig)
        {
            // A call made while another save or refresh holds the latch throws instead of waiting.
            if (IsBusy)
            {
                throw new InvalidOperationException(StringResources.hufltysusq(826));
            }

            using (latch.Rent())
            {
                // If this check throws, the using block still releases the latch.
                AuraPropertiesExtensions.EnsureNotEmpty(treeConfig.AllItems);
                // This leaves ActualTreeConfig unchanged, because only ApplyTreeConfig and
                // RefreshTree set it.
                await Update(treeConfig);
            }
        }

        public async Task RefreshTree()
        {
            if (IsBusy)
            {
                throw new InvalidOperationException(StringResources.hufltysusq(783));
            }

            using (latch.Rent())
            {
                // If QueryTree throws, the current tree stays as it is.
                AuraTreeConfig treeConfig = await QueryTree();
                ApplyTreeConfig(treeConfig);
            }
        }

        protected override void VisitSave([NotNull] TConfig props)
        {
            props.AuraTree = ActualTreeConfig;
        }

        public abstract Task Update(AuraTreeConfig auraTree);

        public abstract Task<AuraTreeConfig> QueryTree();
    }
}
