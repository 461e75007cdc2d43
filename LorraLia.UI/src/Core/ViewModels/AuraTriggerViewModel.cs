/*
 * Wraps one overlay aura for a tab, copying its name, path, loaded flag and creation time to and
 * from OverlayAuraProperties, and holding the IAuraModel built when it loads. VisitLoad keeps a
 * reference to the incoming properties as ModelProperties, and VisitSave later uses that object as
 * its source, so a load has to come before a save. Bounds and AttachedWindow are read from the
 * current model's context. LoadAura rebuilds the model while holding a shared latch.
 */
using System;
using System.Drawing;
using System.Reactive.Disposables;
using System.Windows.Input;
using log4net;
using PoeShared;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using LorraLia.OnTopReplica;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.Services;
using ReactiveUI;

namespace LorraLia.UI.Core.ViewModels
{
    internal sealed partial class AuraTriggerViewModel : AuraModelBase<OverlayAuraProperties>, IOverlayAuraTabViewModel
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AuraTriggerViewModel));

        private readonly SerialDisposable trackingOnProperties = new SerialDisposable();
        private readonly IUiSharedResourceLatch operationInProgressLatch;
        private readonly IAuraCollection auraCollection;
        private readonly IFactory<IEyeAuraModel, IAuraModelController> auraControllerFactory;
        private readonly ObservableAsPropertyHelper<bool> isTriggerOnlyAura;
        private readonly ObservableAsPropertyHelper<bool> auraHasOverlay;
        private readonly ObservableAsPropertyHelper<string> icon;
        private readonly ObservableAsPropertyHelper<bool> isInitializedProperty;

        private bool isSelected;
        private bool isLoaded;
        private bool? isActive;
        private IAuraModel model;
        private string path;
        private string name;
        private ICloseController closeController;
        private AuraModelProperties modelProperties;

        public bool IsInitialized => isInitializedProperty.Value;
        
        protected override void VisitSave(OverlayAuraProperties properties)
        {
            // Only VisitLoad or the private setter assign modelProperties, so calling save before
            // any load is rejected here.
            Guard.ArgumentNotNull(modelProperties, nameof(modelProperties));
            
            // The transfer runs first so that the four assignments after it overwrite whatever it
            // copied. The view model's current Name, Path, IsLoaded and CreatedAt are what get
            // saved.
            modelProperties.TransferPropertiesTo(properties);
            properties.IsLoaded = IsLoaded;
            properties.Name = Name;
            properties.Path = Path;
            properties.CreatedAt = CreatedAt;
        }

        protected override void VisitLoad(OverlayAuraProperties properties)
        {
            // Stores the same properties object rather than a copy. VisitSave transfers from it
            // later.
            ModelProperties = properties;
            Path = properties.Path;
            Name = properties.Name;
            IsLoaded = properties.IsLoaded;
        }

        public string Id { get; }

        public DateTime CreatedAt { get; }

        public ICommand LoadAuraCommand { get; }

        public ICommand UnloadAuraCommand { get; }

        /// <summary>
        /// Returns null when there is no model, when the model does not implement ICanSetContext,
        /// or when it has no context. AttachedWindow follows the same rule.
        /// </summary>
        public Rectangle? Bounds => (Model as ICanSetContext)?.Context?.Bounds;

        public IWindowHandle AttachedWindow => (Model as ICanSetContext)?.Context?.AttachedWindow;

        [AuraProperty]
        public string Name
        {
            get => name;
            set => RaiseAndSetIfChanged(ref name, value);
        }

        public ICloseController CloseController
        {
            get => closeController;
            set => RaiseAndSetIfChanged(ref closeController, value);
        }

        /// <summary>
        /// A null Path or Name counts as empty. For example, Path "Group" with Name "Aura" gives
        /// "Group\Aura" on Windows. A null Path gives just "Aura".
        /// </summary>
        public string FullPath => System.IO.Path.Combine(Path ?? string.Empty, Name ?? string.Empty);

        public bool IsTriggerOnlyAura => isTriggerOnlyAura.Value;

        public bool AuraHasOverlay => auraHasOverlay.Value;

        public string Icon => icon.Value;

        public bool IsSelected
        {
            get => isSelected;
            set => RaiseAndSetIfChanged(ref isSelected, value);
        }

        [AuraProperty]
        public string Path
        {
            get => path;
            set => RaiseAndSetIfChanged(ref path, value);
        }
        
        public bool? IsActive
        {
            get => isActive;
            private set => RaiseAndSetIfChanged(ref isActive, value);
        }
        
        [AuraProperty]
        public bool IsLoaded
        {
            get => isLoaded;
            set => RaiseAndSetIfChanged(ref isLoaded, value);
        }

        public IAuraModel Model
        {
            get => model;
            private set => RaiseAndSetIfChanged(ref model, value);
        }

        public AuraModelProperties ModelProperties
        {
            get => modelProperties;
            private set => RaiseAndSetIfChanged(ref modelProperties, value);
        }

        public override string ToString()
        {
            // The anonymous type formats as "{ Id = ..., Name = ..., IsLoaded = ..., Path = ...
            // }", which is the text the load log messages show.
            return new
            {
                Id,
                Name,
                IsLoaded,
                Path
            }.ToString()!;
        }

        private void LoadAura(bool includingOverlay)
        {
            Log.Debug($"Loading aura - {this}, includingOverlay: {includingOverlay}");
            // The latch stays rented until the block ends, including the early return on failure.
            using (operationInProgressLatch.Rent())
            {
                // Clears the old model before the new one is built. If LoadAuraInternal returns
                // null or throws, Model is left null rather than still holding the previous model.
                Model = null;
                Model = LoadAuraInternal(includingOverlay);
                if (Model == null)
                {
                    Log.Debug($"Failure to load aura {this}");
                    return;
                }

                Log.Debug($"Loaded model {Model} for auraViewModel {this}");
            }
        }
    }
}
