/*
 * Holds the aura models of one host as a reactive list and, through the model factory, turns their
 * properties into config metadata for saving or display. A static binder keeps IsLoading tied to
 * HasProxies. HasProxies is set from a proxy count passed to HandleProxyEvalCompleted. Both flags
 * raise change notifications only when their value really changes.
 */
using System.Linq;
using System.Reactive.Linq;
using DynamicData;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.UI.AuraEditor.ViewModels;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using PropertyBinder;
using ReactiveUI;

namespace LorraLia.UI.Core.Models
{
    internal sealed class AuraCollectionViewModel<TAura> : DisposableReactiveObject, IAuraPropertiesLoader<TAura> where TAura : class, IAuraModel
    {
        /// <summary>
        /// Shared across every instance; the bindings are declared once in the static constructor,
        /// and each rule runs per instance.
        /// </summary>
        private static readonly Binder<AuraCollectionViewModel<TAura>> Binder = new Binder<AuraCollectionViewModel<TAura>>();

        private readonly ISourceList<TAura> modelsSourceList;
        private readonly IEyeAuraModel host;
        private readonly IAuraModelFactory auraCollection;
        private readonly ISourceList<IAuraProxyViewModel> proxySourceList;

        private bool hasProxies;
        
        private bool isLoading;

        static AuraCollectionViewModel()
        {
            // IsLoading follows HasProxies, so the collection counts as loading while unresolved
            // proxies remain.
            Binder.Bind(x => x.HasProxies).To(x => x.IsLoading);
        }
        
        private IFluentLog Log { get; }
        
        /// <summary>
        /// Builds a new array on each read. Entries that are null or failed to parse are dropped by
        /// ResolveConfigs, so the length can be smaller than the model count.
        /// </summary>
        public PoeConfigMetadata<IAuraProperties>[] Properties =>
            auraCollection.ResolveConfigs(modelsSourceList.Items.Select(x => x.Properties)).ToArray();
        
        public bool HasProxies
        {
            get => hasProxies;
            private set
            {
                if (hasProxies == value)
                {
                    return;
                }

                hasProxies = value;
                RaisePropertyChanged(nameof(HasProxies));
            }
        }

        public bool IsLoading
        {
            get => isLoading;
            private set
            {
                if (isLoading == value)
                {
                    return;
                }

                isLoading = value;
                RaisePropertyChanged(nameof(IsLoading));
            }
        }

        /// <summary>
        /// A count of zero or less clears the flag. Any positive count sets it.
        /// </summary>
        private void HandleProxyEvalCompleted(int proxyCount)
        {
            HasProxies = proxyCount > 0;
        }
    }
}
