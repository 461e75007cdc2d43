using System;
using System.Collections.Generic;
using System.Linq;
using DynamicData;
using LorraLia.Shared;
using PoeShared.Modularity;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Core.Proxies
{
    /// <summary>
    /// One group of an aura's parts, loaded from saved settings: each entry becomes a model in the
    /// target list, in order. An entry whose settings type is not known (its module is not loaded)
    /// still gets a model, built from a proxy of its settings, and counts in HasProxies.
    /// </summary>
    internal sealed class ProxyCollection<T> : DisposableReactiveObject where T : IAuraModel
    {
        private readonly ISourceList<T> target;
        private readonly Func<PoeConfigMetadata<IAuraProperties>, T> createModel;
        private bool hasProxies;
        private bool isLoading;

        public ProxyCollection(ISourceList<T> target, Func<PoeConfigMetadata<IAuraProperties>, T> createModel)
        {
            this.target = target;
            this.createModel = createModel;
        }

        public bool HasProxies
        {
            get => hasProxies;
            private set => RaiseAndSetIfChanged(ref hasProxies, value);
        }

        public bool IsLoading
        {
            get => isLoading;
            private set => RaiseAndSetIfChanged(ref isLoading, value);
        }

        /// <summary>
        /// Replaces the models of the group with models of the given settings, in one change set;
        /// the replaced models are disposed.
        /// </summary>
        public void ApplyReferenceProperties(IEnumerable<PoeConfigMetadata<IAuraProperties>> properties)
        {
            IsLoading = true;
            try
            {
                var entries = properties.ToArray();
                var models = entries.Select(createModel).Where(x => x != null).ToArray();
                var replaced = target.Items.ToArray();
                target.Edit(list =>
                {
                    list.Clear();
                    list.AddRange(models);
                });
                replaced.Except(models.Cast<T>()).ForEach(x => x.Dispose());
                HasProxies = entries.Any(x => x.Value == null);
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
