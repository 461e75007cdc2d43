/*
 * Keeps an aura's list-item state: name, folder path, load and archive flags, and a short glyph
 * icon built from them. A static Binder derives FullPath and Icon from other properties. The
 * constructor builds reactive HasOverlay, HasOnlyTriggers and IsInitialized values that follow
 * whichever Model is set. VisitLoad and VisitSave move these values to and from an
 * OverlayAuraProperties object. VisitSave needs ModelProperties to be set first, normally by
 * VisitLoad.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text;
using System.Windows.Input;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.UI.Core.Models;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Native;
using PoeShared.Scaffolding;
using PoeShared.UI;
using PropertyBinder;
using ReactiveUI;

namespace LorraLia.UI.AuraTree.ViewModels
{
    internal abstract class OverlayAuraViewModelBase : AuraModelBase<OverlayAuraProperties>, IOverlayAuraTabViewModel
    {
        /// <summary>
        /// Shared by every instance; the bindings themselves are declared once in the static
        /// constructor.
        /// </summary>
        private static readonly Binder<OverlayAuraViewModelBase> Binder = new();
        private static readonly IFluentLog Log = typeof(OverlayAuraViewModelBase).PrepareLogger();

        private readonly ObservableAsPropertyHelper<bool> hasOnlyTriggers;
        private readonly ObservableAsPropertyHelper<bool> hasOverlay;
        private readonly ObservableAsPropertyHelper<bool> isInitialized;

        private bool isSelected;
        private bool isLoaded;
        /// <summary>
        /// Null means the activity state is unknown, and StatusToString then adds no play or stop
        /// glyph.
        /// </summary>
        private bool? isActive;
        private IEyeAuraModel model;
        private string name;
        private string path;
        private ICloseController closeController;
        private AuraModelProperties modelProperties;
        private string fullPath;
        private string icon;
        private bool isArchived;
        private readonly string id;
        private readonly DateTime createdAt;
        private readonly ICommand restoreDirectoryCommand;
        private readonly ICommand archiveDirectoryCommand;

        static OverlayAuraViewModelBase()
        {
            // Null parts count as empty, so Path "Folder" with Name "Aura" gives "Folder\Aura" on
            // Windows, and a null Path with Name "Aura" gives just "Aura".
            Binder.Bind(x => System.IO.Path.Combine(x.Path ?? string.Empty, x.Name ?? string.Empty))
                .To(x => x.FullPath);

            // Icon is recomputed whenever any of the six inputs changes; it has no public setter,
            // so this binding is its only writer.
            Binder.Bind(x => StatusToString(x.IsActive, x.IsLoaded, x.IsArchived, x.HasOverlay, x.HasOnlyTriggers, x.IsInitialized))
                .To(x => x.Icon);
        }

        public OverlayAuraViewModelBase(
            IScheduler uiScheduler)
        {
            if (uiScheduler == null)
            {
                throw new ArgumentNullException(nameof(uiScheduler));
            }

            // A new id is made for each instance and VisitSave does not store it, so it only
            // identifies the object for this run.
            id = $"Aura-{Guid.NewGuid()}";
            // VisitLoad does not restore this value, so VisitSave writes the time this instance
            // was created.
            createdAt = DateTime.Now;

            // Switch drops the previous model's subscription when Model changes, and a null model
            // yields false.
            hasOverlay = this.WhenAnyValue(x => x.Model)
                .Select(context => context?.WhenAnyValue(x => x.HasOverlay) ?? Observable.Return(false))
                .Switch()
                .ObserveOn(uiScheduler)
                .ToProperty(this, x => x.HasOverlay);
            
            // All four collections' count changes are merged and throttled, and then the counts
            // are read again from the current model field. For example, 2 triggers and 0 actions
            // give true. If any action collection is null, the lifted sum is null and the
            // comparison gives false. A null context emits nothing, so the last value stays.
            hasOnlyTriggers = this.WhenAnyValue(x => x.Model)
                .Select(x => x?.Context)
                .Select(context => context == null ? Observable.Empty<int>() : context.Triggers.CountChanged.Merge(context.OnEnterActions.CountChanged).Merge(context.WhileActiveActions.CountChanged).Merge(context.OnExitActions.CountChanged).Throttle(UiConstants.UiThrottlingDelay, uiScheduler))
                .Switch()
                .Select(_ => model?.Context?.Triggers.Count > 0 && model?.Context?.OnEnterActions?.Count + model?.Context?.WhileActiveActions?.Count + model?.Context?.OnExitActions?.Count <= 0)
                .ObserveOn(uiScheduler)
                .ToProperty(this, x => x.HasOnlyTriggers);

            // True only when the context has at least one core and the model itself reports being
            // initialized. CombineLatest emits nothing until both sides have produced a value, and
            // DistinctUntilChanged suppresses repeated results.
            isInitialized = this.WhenAnyValue(x => x.Model)
                .Select(x => x?.Context)
                .SelectMany(context => context == null ? Observable.Empty<int>() : context.Cores.CountChanged.Throttle(UiConstants.UiThrottlingDelay, uiScheduler))
                .Select(_ => model?.Context?.Cores?.Count > 0)
                .ObserveOn(uiScheduler)
                .CombineLatest(
                    this.WhenAnyValue(x => x.Model)
                        .SelectMany(context => context?.WhenAnyValue(x => x.IsInitialized) ?? Observable.Return(false)),
                    (triggerCount, isInitialized) => triggerCount && isInitialized)
                .DistinctUntilChanged()
                .ObserveOn(uiScheduler)
                .ToProperty(this, x => x.IsInitialized);

            // Both commands only flip IsArchived, which in turn updates Icon through the binder.
            restoreDirectoryCommand = CommandWrapper.Create(() => IsArchived = false);
            archiveDirectoryCommand = CommandWrapper.Create(() => IsArchived = true);

            // Notifies Icon listeners on each IsInitialized change; the subscription is disposed
            // together with Anchors.
            this.WhenAnyValue(x => x.IsInitialized).Subscribe(() => this.RaisePropertyChanged(nameof(Icon))).AddTo(Anchors);
        }

        public string Id => id;

        public DateTime CreatedAt => createdAt;
        
        [AuraProperty]
        public bool IsArchived
        {
            get => isArchived;
            set => this.RaiseAndSetIfChanged(ref isArchived, value);
        }

        public bool IsInitialized => isInitialized.Value;

        /// <summary>
        /// A null Model gives null, but a non-null Model that does not implement ICanSetContext
        /// makes this cast throw.
        /// </summary>
        public Rectangle? Bounds => ((ICanSetContext) Model)?.Context?.Bounds;

        public IWindowHandle AttachedWindow => ((ICanSetContext) Model)?.Context?.AttachedWindow;

        public ICloseController CloseController
        {
            get => closeController;
            set => this.RaiseAndSetIfChanged(ref closeController, value);
        }

        public bool HasOnlyTriggers => hasOnlyTriggers.Value;
        
        public bool HasOverlay => hasOverlay.Value;

        public string Icon
        {
            get => icon;
            private set => this.RaiseAndSetIfChanged(ref icon, value);
        }

        public bool IsSelected
        {
            get => isSelected;
            set => this.RaiseAndSetIfChanged(ref isSelected, value);
        }

        [AuraProperty]
        public string Path
        {
            get => path;
            set => this.RaiseAndSetIfChanged(ref path, value);
        }

        [AuraProperty]
        public string Name
        {
            get => name;
            set => this.RaiseAndSetIfChanged(ref name, value);
        }

        public string FullPath
        {
            get => fullPath;
            set => this.RaiseAndSetIfChanged(ref fullPath, value);
        }

        public bool? IsActive
        {
            get => isActive;
            protected set => this.RaiseAndSetIfChanged(ref isActive, value);
        }

        [AuraProperty]
        public bool IsLoaded
        {
            get => isLoaded;
            set => this.RaiseAndSetIfChanged(ref isLoaded, value);
        }

        public IEyeAuraModel Model
        {
            get => model;
            protected set => this.RaiseAndSetIfChanged(ref model, value);
        }

        public AuraModelProperties ModelProperties
        {
            get => modelProperties;
            protected set => this.RaiseAndSetIfChanged(ref modelProperties, value);
        }

        public ICommand RestoreDirectoryCommand => restoreDirectoryCommand;

        public ICommand ArchiveDirectoryCommand => archiveDirectoryCommand;
        
        public abstract ICommand LoadAuraCommand { get; }

        public abstract ICommand UnloadAuraCommand { get; }

        /// <summary>
        /// Model properties are copied first, and then the fields this view model owns overwrite
        /// their counterparts on the target.
        /// </summary>
        protected override void VisitSave(OverlayAuraProperties properties)
        {
            Guard.ArgumentNotNull(modelProperties, nameof(modelProperties));

            modelProperties.TransferPropertiesTo(properties);
            
            properties.IsLoaded = IsLoaded;
            properties.Name = Name;
            properties.Path = Path;
            properties.CreatedAt = CreatedAt;
            properties.IsArchived = IsArchived;
        }

        /// <summary>
        /// ModelProperties keeps a reference to the loaded object itself, and VisitSave later
        /// transfers from that object.
        /// </summary>
        protected override void VisitLoad(OverlayAuraProperties properties)
        {
            ModelProperties = properties;
            Path = properties.Path;
            Name = properties.Name;
            IsLoaded = properties.IsLoaded;
            IsArchived = properties.IsArchived;
        }

        public override string ToString()
        {
            // The anonymous type formats as "{ Id = ..., name = ..., isLoaded = ..., path = ...
            // }".
            return new { Id, name, isLoaded, path }.ToString();
        }

        /// <summary>
        /// Archived takes priority over everything else and yields a single glyph, and an unloaded
        /// aura also yields a single glyph. For a loaded aura, an overlay glyph comes first,
        /// followed by one status glyph. For example, loaded, overlay, initialized, not
        /// trigger-only and active gives the overlay glyph, a space and the play glyph.
        /// </summary>
        private static string StatusToString(bool? isActive, bool isLoaded, bool isArchived, bool hasOverlay, bool hasOnlyTriggers, bool isInitialized)
        {
            var result = new StringBuilder();

            if (isArchived)
            {
                result.Append(@"📦");
            }
            else if (isLoaded)
            {
                if (hasOverlay)
                {
                    result.Append(@"👁");
                    result.Append(@" ");
                }

                // The uninitialized check comes before the trigger-only check, so an uninitialized
                // aura never shows the trigger glyph.
                if (!isInitialized)
                {
                    result.Append(@"⭕");
                    result.Append(@" ");
                }
                else if (hasOnlyTriggers)
                {
                    result.Append(@"⏳");
                    result.Append(@" ");
                }
                else
                {
                    // When isActive is null nothing is appended here, so an overlay aura's icon
                    // ends with the trailing space.
                    if (isActive == true)
                    {
                        result.Append(@"▶");
                    }
                    else if (isActive == false)
                    {
                        result.Append(@"⏹");
                    }
                }
            }
            else
            {
                result.Append(@"⛔");
            }

            return result.ToString();
        }
    }
}
