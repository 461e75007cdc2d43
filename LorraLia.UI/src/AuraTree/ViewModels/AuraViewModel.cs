/*
 * Copies an aura's state between this tree item and an OverlayAuraProperties record. Saving writes
 * the current model properties plus path, creation time, archived and loaded flags into the
 * record, and loading reads them back. Loaded properties go into the model when it is an
 * IAuraModel and are otherwise kept in ModelProperties. Small helpers flip IsLoaded, raise change
 * notifications for Center and Size, and log.
 */
using System.Reactive.Disposables;
using System.Windows.Input;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.UI.Core.Models;
using PropertyBinder;
using PoeShared;
using PoeShared.Prism;
using PoeShared.Scaffolding;

namespace LorraLia.UI.AuraTree.ViewModels
{
    internal sealed partial class AuraViewModel : AuraItemViewModelBase
    {
        private static readonly Binder<AuraViewModel> OverlayAuraWatcherBinder = new();

        private readonly SerialDisposable trackingDisposable = new SerialDisposable();
        
        private readonly IFactory<IEyeAuraModel, IAuraModelController> auraModelControllerFactory;

        private readonly ICommand loadAuraCommand;

        private readonly ICommand unloadAuraCommand;

        private AuraModelProperties modelProperties;

        public override ICommand LoadAuraCommand => loadAuraCommand;

        public override ICommand UnloadAuraCommand => unloadAuraCommand;

        private AuraModelProperties ModelProperties
        {
            get => modelProperties;
            set
            {
                // Assigning a value equal to the current one returns early, so no change
                // notification is raised.
                if (modelProperties == value)
                {
                    return;
                }

                modelProperties = value;
                RaisePropertyChanged(nameof(ModelProperties));
            }
        }

        protected override void VisitSave(OverlayAuraProperties aura)
        {
            // The guard runs before the refresh below, so saving throws when ModelProperties was
            // never set, even if the model could supply properties.
            Guard.ArgumentNotNull(ModelProperties, nameof(ModelProperties));
            // An IAuraModel carrying AuraModelProperties replaces the cached value before copying,
            // so the record gets the model's current properties.
            if (Model is IAuraModel model && model.Properties is AuraModelProperties modelProperties)
            {
                ModelProperties = modelProperties;
            }

            ModelProperties.TransferPropertiesTo(aura);
            aura.FullPath = FullPath;
            aura.CreatedAt = CreatedAt;
            aura.IsArchived = IsArchived;
            aura.IsLoaded = IsLoaded;
        }

        protected override void VisitLoad(OverlayAuraProperties aura)
        {
            Log.Debug(() => "Visiting aura");
            var model = Model;
            // An IAuraModel owns the loaded record, so ModelProperties is left untouched in that
            // branch.
            if (model is IAuraModel auraModel)
            {
                auraModel.Properties = aura;
            }
            else
            {
                ModelProperties = aura;
            }
            
            FullPath = aura.FullPath;
            IsArchived = aura.IsArchived;
            IsLoaded = aura.IsLoaded;
        }

        private void LogSaving()
        {
            Log.Debug(() => "Saving aura");
        }
        
        private void ActivateAura()
        {
            IsLoaded = true;
        }
        
        private void DeactivateAura()
        {
            IsLoaded = false;
        }

        /// <summary>
        /// Passes the loaded flag first and the archived flag second to the two-argument overload.
        /// </summary>
        private void StartTracking(ValuePair<bool, bool> x)
        {
            StartTracking(x.isLoaded, x.isArchived);
        }
        
        private void RaiseCoordChanged()
        {
            RaisePropertyChanged(nameof(Center));
        }

        private void RaiseSizePropertyChanged()
        {
            RaisePropertyChanged(nameof(Size));
        }

        private void LogUnloading()
        {
            Log.Debug(() => "Detaching Model");
        }
    }
}
