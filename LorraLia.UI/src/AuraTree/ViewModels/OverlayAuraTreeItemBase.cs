/*
 * Defines the tree-item view model for an overlay aura. It keeps persisted aura fields in sync
 * with an `OverlayAuraProperties` object and derives display state from them. A static binder
 * computes `Bounds` from the model context, `FullPath` from `Path` and `Name`, and the `Icon` text
 * from status flags. It also mirrors the model's initialization flag through the item's scheduler.
 * `VisitLoad` stores the loaded properties object, and `VisitSave` later reuses it as its base, so
 * a load must come before a save. Subclasses supply the load and unload commands and set `Model`
 * and `IsActive`.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text;
using System.Windows.Input;
using DynamicData;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.Services;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Native;
using PoeShared.Scaffolding;
using PoeShared.UI;
using PropertyBinder;
using ReactiveUI;
using shortid;
using shortid.Configuration;

namespace LorraLia.UI.AuraTree.ViewModels
{
    internal abstract class OverlayAuraTreeItemBase : 
        AuraModelBase<OverlayAuraProperties>,
        IOverlayAuraTabViewModel,
        AuraTreeItemViewModel
    {
        /// <summary>
        /// Binding rules are declared once in the static constructor and shared by every instance
        /// of this type and its subclasses.
        /// </summary>
        private static readonly Binder<OverlayAuraTreeItemBase> Binder;
        private static readonly IFluentLog Log = typeof(OverlayAuraTreeItemBase).PrepareLogger();

        private readonly ObservableAsPropertyHelper<bool> hasOnlyTriggers;
        private readonly ObservableAsPropertyHelper<bool> hasAnyOverlays;
        private readonly IScheduler uiScheduler;
        
        private Rectangle? bounds;
        private ICloseController closeController;
        private string fullPath;
        private string icon;
        private bool? isActive;
        private bool isArchived;
        private bool isInitialized;
        private bool isLoaded;
        private bool isSelected;

        private AuraModelProperties modelProperties;
        private string path;
        private string name;

        private readonly string id;
        private readonly DateTime createdAt;

        private IEyeAuraModel model;
        private readonly ICommand restoreDirectoryCommand;
        private readonly ICommand archiveDirectoryCommand;

        static OverlayAuraTreeItemBase()
        {
            Binder = new Binder<OverlayAuraTreeItemBase>();
            // The chain goes through `Model` and `Context`, either of which may be null, and
            // `PropagateNullValues` is set so such a case reaches `Bounds` as well.
            Binder.Bind(x => x.Model.Context.Bounds)
                .PropagateNullValues()
                .To(x => x.Bounds);
            // A null `Path` or `Name` is swapped for an empty string before combining. For
            // example, `Path` "x" with `Name` "y" gives "x" + separator + "y", while a null `Path`
            // with `Name` "y" gives just "y".
            Binder.Bind(x => System.IO.Path.Combine(x.Path ?? string.Empty, x.Name ?? string.Empty)).To(x => x.FullPath);
            // `Icon` is rebuilt from the six flags read here, so a change to any one of them
            // reaches the displayed text.
            Binder.Bind(x => BuildIcon(x.IsActive, x.IsLoaded, x.IsArchived, x.HasOverlay, x.HasOnlyTriggers, x.IsInitialized)).To(x => x.Icon);
            // The cast to `bool?` lets a missing model flow through as null, which is then stored
            // as false. The assignment is run on the instance's `uiScheduler`.
            Binder.Bind(x => (bool?)x.Model.IsInitialized)
                .PropagateNullValues()
                .To(
                    (instance, value) => instance.IsInitialized = value ?? false,
                    instance => instance.uiScheduler);
        }

        protected OverlayAuraTreeItemBase()
        {
            // The id uses letters only and is made anew on each construction. `VisitSave` does not
            // write it, so it is not kept across saves.
            id = ShortId.Generate(new GenerationOptions(useNumbers: false));
            // `VisitLoad` never restores this value, so `VisitSave` always writes the time this
            // instance was built.
            createdAt = Now;
        }

        public AuraModelProperties ModelProperties
        {
            get => modelProperties;
            protected set => RaiseAndSetIfChanged(ref modelProperties, value);
        }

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

        public Rectangle? Bounds
        {
            get => bounds;
            set => RaiseAndSetIfChanged(ref bounds, value);
        }

        public IWindowHandle AttachedWindow => Model?.Context?.AttachedWindow;

        public ICloseController CloseController
        {
            get => closeController;
            set => RaiseAndSetIfChanged(ref closeController, value);
        }

        public bool HasOnlyTriggers => hasOnlyTriggers.Value;

        public bool HasOverlay => hasAnyOverlays.Value;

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

        public ICommand RestoreDirectoryCommand => restoreDirectoryCommand;

        public ICommand ArchiveDirectoryCommand => archiveDirectoryCommand;

        protected override void VisitSave(OverlayAuraProperties instance)
        {
            // `modelProperties` is normally set by `VisitLoad`, and a save before any load is
            // rejected here.
            Guard.ArgumentNotNull(modelProperties, nameof(modelProperties));
            
            // Every model property is copied first, and only then are the fields owned by this
            // item written over them. Swapping the order would let stale stored values replace the
            // item's current state.
            modelProperties.TransferPropertiesTo(instance);

            instance.IsLoaded = IsLoaded;
            instance.Name = Name;
            instance.Path = Path;
            instance.CreatedAt = CreatedAt;
            instance.IsArchived = IsArchived;
        }

        protected override void VisitLoad(OverlayAuraProperties instance)
        {
            // The loaded object itself is kept and becomes the base copied from in `VisitSave`.
            ModelProperties = instance;
            
            Path = instance.Path;
            Name = instance.Name;
            IsLoaded = instance.IsLoaded;
            IsArchived = instance.IsArchived;
        }

        public override string ToString()
        {
            // The anonymous type's `ToString` prints each member as name = value inside braces.
            return new { Id, Label = name, IsLoaded = isLoaded, Path = path }.ToString();
        }

        /// <summary>
        /// Checks run in the order archived, then loaded, then unloaded. Only the loaded branch
        /// combines parts. For example, loaded with an overlay, initialized, no triggers and active
        /// true gives " [overlay]  True". With `isActive` null and no overlay, the result is empty.
        /// </summary>
        private static string BuildIcon(bool? isActive, bool isLoaded, bool isArchived, bool hasOverlay, bool hasOnlyTriggers, bool isInitialized)
        {
            var builder = new StringBuilder();
            if (isArchived)
            {
                builder.Append("[ARCHIVED]");
            }
            else if (isLoaded)
            {
                if (hasOverlay)
                {
                    builder.Append(" [overlay]");
                    builder.Append(" ");
                }

                // An uninitialized model hides both the triggers tag and the active state.
                if (!isInitialized)
                {
                    builder.Append(" [not-initialized]");
                    builder.Append(" ");
                }
                else if (hasOnlyTriggers)
                {
                    builder.Append(" [triggers]");
                    builder.Append(" ");
                }
                else if (isActive == true)
                {
                    builder.Append("True");
                }
                else if (isActive == false)
                {
                    builder.Append("False");
                }
            }
            else
            {
                builder.Append(" [unloaded]");
            }

            return builder.ToString();
        }
        
        /// <summary>
        /// Provided by each subclass.
        /// </summary>
        public abstract ICommand LoadAuraCommand { get; }
        
        public abstract ICommand UnloadAuraCommand { get; }
    }
}
