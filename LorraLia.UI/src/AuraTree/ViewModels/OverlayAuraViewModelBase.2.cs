/*
 * Abstract base for the view model of an overlay aura, holding its name, path, load and archive
 * flags and the underlying model. Static bindings keep FullPath, Icon and IsInitialized derived
 * from other properties, so callers set only the inputs. VisitLoad takes state from an
 * OverlayAuraProperties object and keeps it as ModelProperties. VisitSave later writes that
 * object's properties, plus the current view-model fields, into a settings object.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text;
using System.Windows.Input;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.UI.Core.Models;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PoeShared.UI;
using ReactiveUI;

namespace LorraLia.UI.AuraTree.ViewModels
{
    internal abstract class OverlayAuraViewModelBase : AuraModelBase<OverlayAuraProperties>, IOverlayAuraTabViewModel
    {
        /// <summary>
        /// Shared binding rules, declared once in the static constructor, that keep the derived
        /// properties in step with their sources.
        /// </summary>
        private static readonly PropertyBinder.Binder<OverlayAuraViewModelBase> Binder = new PropertyBinder.Binder<OverlayAuraViewModelBase>();
        private static readonly IFluentLog Log = typeof(OverlayAuraViewModelBase).PrepareLogger();

        private readonly ObservableAsPropertyHelper<bool> hasOnlyTriggers;
        private readonly ObservableAsPropertyHelper<bool> hasOverlay;
        private ICloseController closeController;
        private string fullPath;
        private string icon;
        private bool? isActive;
        private bool isArchived;
        private bool isInitialized;
        private bool isLoaded;
        private bool isSelected;
        /// <summary>
        /// Scheduler on which the IsInitialized binding delivers its value.
        /// </summary>
        private readonly IScheduler UiScheduler;
        private IEyeAuraModel model;
        private AuraModelProperties modelProperties;
        private string name;
        private string path;
        private readonly string id;
        private readonly DateTime createdAt;

        static OverlayAuraViewModelBase()
        {
            // A null Path or Name counts as empty, so Path "Auras" with Name null gives FullPath
            // "Auras".
            Binder.Bind(x => System.IO.Path.Combine(x.Path ?? string.Empty, x.Name ?? string.Empty))
                .To(x => x.FullPath);
            // Icon is rebuilt whenever any of these six inputs changes.
            Binder.Bind(x => GetBriefDescription(x.IsActive, x.IsLoaded, x.IsArchived, x.HasOverlay, x.HasOnlyTriggers, x.IsInitialized))
                .To(x => x.Icon);
            // The cast to bool? with null propagation lets a missing Model yield null, which the
            // setter turns into false.
            Binder.Bind(x => (bool?)x.Model.IsInitialized)
                .PropagateNullValues()
                .To((x, v) => x.IsInitialized = v ?? false, x => x.UiScheduler);
        }

        protected OverlayAuraViewModelBase()
        {
            // A new GUID is made for each instance and is never read from settings, so the Id
            // differs every time an aura is loaded.
            id = Guid.NewGuid().ToString();
            // VisitLoad does not restore this value, so VisitSave always writes the creation time
            // of this instance.
            createdAt = DateTime.Now;
            // Both commands only flip IsArchived, which in turn changes the Icon through the
            // binding.
            RestoreDirectoryCommand = CommandWrapper.Create(() => IsArchived = false);
            ArchiveDirectoryCommand = CommandWrapper.Create(() => IsArchived = true);
        }
        
        public AuraModelProperties ModelProperties
        {
            get => modelProperties;
            protected set => RaiseAndSetIfChanged(ref modelProperties, value);
        }

        public abstract ICommand LoadAuraCommand { get; }

        public abstract ICommand UnloadAuraCommand { get; }

        public string Id => id;

        public DateTime CreatedAt => createdAt;

        [AuraProperty]
        public bool IsArchived
        {
            get => isArchived;
            set => RaiseAndSetIfChanged(ref isArchived, value);
        }

        public bool IsInitialized
        {
            get => isInitialized;
            set => RaiseAndSetIfChanged(ref isInitialized, value);
        }

        /// <summary>
        /// Null unless the model implements ICanSetContext and has a context set; AttachedWindow
        /// below follows the same rule.
        /// </summary>
        public System.Drawing.Rectangle? Bounds => (Model as ICanSetContext)?.Context?.Bounds;

        public PoeShared.Native.IWindowHandle AttachedWindow => (Model as ICanSetContext)?.Context?.AttachedWindow;
            
        public ICloseController CloseController
        {
            get => closeController;
            set => RaiseAndSetIfChanged(ref closeController, value);
        }

        public bool HasOnlyTriggers => hasOnlyTriggers.Value;

        public bool HasOverlay => hasOverlay.Value;

        public string Icon
        {
            get => icon;
            private set => RaiseAndSetIfChanged(ref icon, value);
        }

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

        [AuraProperty]
        public string Name
        {
            get => name;
            set => RaiseAndSetIfChanged(ref name, value);
        }

        public string FullPath
        {
            get => fullPath;
            set => RaiseAndSetIfChanged(ref fullPath, value);
        }

        public bool? IsActive
        {
            get => isActive;
            protected set => RaiseAndSetIfChanged(ref isActive, value);
        }

        [AuraProperty]
        public bool IsLoaded
        {
            get => isLoaded;
            set => RaiseAndSetIfChanged(ref isLoaded, value);
        }

        public IEyeAuraModel Model
        {
            get => model;
            protected set => RaiseAndSetIfChanged(ref model, value);
        }

        public ICommand RestoreDirectoryCommand { get; }
            
        public ICommand ArchiveDirectoryCommand { get; }
            
        protected override void VisitSave(OverlayAuraProperties settings)
        {
            // ModelProperties must be set first, normally by VisitLoad; otherwise the guard
            // throws.
            Guard.ArgumentNotNull(modelProperties, nameof(modelProperties));
                
            // The model properties are copied first, so the view-model values written next take
            // priority for the same fields.
            modelProperties.TransferPropertiesTo(settings);
            settings.IsLoaded = IsLoaded;
            settings.Name = Name;
            settings.Path = Path;
            settings.CreatedAt = CreatedAt;
            settings.IsArchived = IsArchived;
        }

        protected override void VisitLoad(OverlayAuraProperties settings)
        {
            // The settings instance itself is kept as ModelProperties, so a later save transfers
            // from this same object.
            ModelProperties = settings;
            Path = settings.Path;
            Name = settings.Name;
            IsLoaded = settings.IsLoaded;
            IsArchived = settings.IsArchived;
        }

        public override string ToString()
        {
            // The output contains only identity and location fields, which keeps it short for log
            // messages.
            return new { Id, name, isLoaded, path}.ToString();
        }

        /// <summary>
        /// Builds the icon text from state. An archived aura gets only the archive glyph. An
        /// unloaded aura gets the clock glyph. A loaded aura may get the overlay glyph and a
        /// separator, followed by one status glyph. For example, loaded with overlay, initialized,
        /// not trigger-only and isActive true gives RunFast, the separator, then MotionPlayOutline.
        /// </summary>
        private static string GetBriefDescription(bool? isActive, bool isLoaded, bool isArchived, bool hasOverlay, bool hasOnlyTriggers, bool isInitialized)
        {
            var result = new StringBuilder();
            if (isArchived)
            {
                result.Append(MaterialDesign.ModernPack.Archive.ToString());
            }
            else
            {
                if (isLoaded)
                {
                    if (hasOverlay)
                    {
                        result.Append(MaterialDesign.PackIconMaterialKind.RunFast.ToString());
                        result.Append(RepresentationSeparator);
                    }
                                    
                    // An uninitialized state overrides both the trigger-only and the active or
                    // paused glyph.
                    if (!isInitialized)
                    {
                        result.Append(MaterialDesign.PackIconMaterialKind.EmoticonConfused.ToString());
                        result.Append(RepresentationSeparator);
                    }
                    else if (hasOnlyTriggers)
                    {
                        result.Append(MaterialDesign.PackIconMaterialKind.ImageArea.ToString());
                        result.Append(RepresentationSeparator);
                    }
                    else
                    {
                        // When isActive is null, no status glyph is added at all.
                        if (isActive == false)
                        {
                            result.Append(MaterialDesign.PackIconMaterialKind.MotionPauseOutline.ToString());
                        }
                        else if (isActive == true)
                        {
                            result.Append(MaterialDesign.PackIconMaterialKind.MotionPlayOutline.ToString());                            
                        }
                    }
                }
                else
                {
                    result.Append(MaterialDesign.PackIconMaterialKind.ClockOutline.ToString());
                }
            }

            return result.ToString();
        }
    }
}
