/*
 * Moves aura settings between this view model and an OverlayAuraProperties object. VisitLoad hands
 * incoming properties to the model when it is an IAuraModel and otherwise keeps them in
 * ModelProperties. VisitSave writes them back together with the path, creation time, archived and
 * loaded flags. Loading and unloading only flip IsLoaded, and the change handlers re-raise
 * notifications so bindings re-read ParentHasMonitors and AuraName.
 */
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using DynamicData;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.Shared.Services;
using LorraLia.Shared.ViewModels;
using LorraLia.UI.Core.Models;
using PoeShared.Logging;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using Prism.Ioc;
using PropertyBinder;

namespace LorraLia.UI.AuraTree.ViewModels
{
    internal sealed partial class EyeAuraViewModel : AuraViewModelBase
    {
        private static readonly Binder<EyeAuraViewModel> Binder = new();

        /// <summary>
        /// Holds one disposable at a time; assigning a new one disposes the previous one.
        /// </summary>
        private readonly SerialDisposable shutdownSubscription = new();
        private readonly IFactory<IEyeAuraModel, IAuraModelController> auraFactory;
        private readonly ICommand loadCommand;
        private readonly ICommand unloadCommand;

        public override ICommand LoadAuraCommand => loadCommand;

        public override ICommand UnloadAuraCommand => unloadCommand;

        private AuraModelProperties ModelProperties { get; set; }

        protected override void VisitSave(OverlayAuraProperties properties)
        {
            // ModelProperties must already be non-null here, because this check runs before the
            // refresh from Model below.
            PoeShared.Guard.ArgumentNotNull(ModelProperties, nameof(ModelProperties));
            
            // When the model carries AuraModelProperties, those values replace the cached copy;
            // otherwise the copy kept by VisitLoad is written out.
            var modelProperties = (Model as IAuraModel)?.Properties as AuraModelProperties;
            if (modelProperties != null)
            {
                ModelProperties = modelProperties;
            }

            ModelProperties.TransferPropertiesTo(properties);
            properties.FullPath = FullPath;
            properties.CreatedAt = CreatedAt;
            properties.IsArchived = IsArchived;
            properties.IsLoaded = IsLoaded;
        }
        
        protected override void VisitLoad(OverlayAuraProperties properties)
        {
            Log.Debug(() => $"[EyeAuraViewModel] Visiting UI properties for aura({AuraName})...");
            if (Model is IAuraModel auraModel)
            {
                // An IAuraModel keeps the properties itself, and VisitSave reads them back through
                // Model.
                auraModel.Properties = properties;
            }
            else
            {
                // Without an IAuraModel the properties are cached here so VisitSave still has a
                // source.
                ModelProperties = properties;
            }
            
            FullPath = properties.FullPath;
            IsArchived = properties.IsArchived;
            IsLoaded = properties.IsLoaded;
        }

        private void LoadAuraAndSubscribe()
        {
            Log.Debug(() => $"[EyeAuraViewModel] Loading aura({AuraName})...");
        }

        private void LoadAura()
        {
            IsLoaded = true;
        }

        private void UnloadAura()
        {
            IsLoaded = false;
        }

        /// <summary>
        /// Unpacks the (isLoaded, isArchived) pair and forwards both flags to the two-argument
        /// overload.
        /// </summary>
        private void HandleAuraLoadedChanged((bool isLoaded, bool isArchived) loadUnloadCommands)
        {
            HandleAuraLoadedChanged(loadUnloadCommands.isLoaded, loadUnloadCommands.isArchived);
        }

        private void OnParentHasMonitorsChanged()
        {
            RaisePropertyChanged(nameof(ParentHasMonitors));
        }
            
        private void OnIsActiveChanged()
        {
            // Bindings on AuraName are refreshed whenever the active state changes.
            RaisePropertyChanged(nameof(AuraName));
        }

        private void ShutdownAura()
        {
            Log.Debug(() => $"[EyeAuraViewModel] Shutting down aura({AuraName})...");
        }
    }
}
