/*
 * Holds the tree view model for one overlay aura. It derives its name, directory, parent folder,
 * edit mode, bounds, readiness and a status icon from FullPath and the attached model, using
 * binding rules declared once and attached to each instance. Reactive pipelines watch the trigger,
 * action and core counts of the model's context, throttle them on the background scheduler and
 * publish flags on the UI scheduler. Subclasses assign Model, IsActive and IsLoaded and provide
 * the load and unload commands. All subscriptions are tied to Anchors.
 */
using System;
using System.Drawing;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Text;
using System.Windows.Input;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.Services;
using FontAwesome.WPF;
using PoeShared;
using PoeShared.Native;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI;
using PropertyBinder;
using ReactiveUI;
using Unity;

namespace LorraLia.UI.AuraTree.ViewModels
{
    internal abstract class OverlayAuraViewModelBase : AuraModelBase<OverlayAuraProperties>, 
        IOverlayAuraTabViewModel
    {
        /// <summary>
        /// The rules are declared once in the static constructor and apply only to instances passed
        /// to Binder.Attach at the end of the constructor.
        /// </summary>
        private static readonly Binder<OverlayAuraViewModelBase> Binder = new();
        private readonly IAuraFolderService auraFolderContext;
        private readonly ObservableAsPropertyHelper<bool> hasOnlyActions;
        private readonly ObservableAsPropertyHelper<bool> hasOnlyTriggers;
        private readonly ObservableAsPropertyHelper<bool> hasOverlay;
        private readonly IScheduler uiScheduler;
        private readonly string id;
        private readonly DateTime createdAt;
        private bool isArchived;
        private bool isInitialized;
        private bool? isReady;
        private IAuraFolderModel parentFolder;
        private Rectangle? bounds;
        private ICloseController closeController;
        private string icon;
        private string path;
        private string name;
        private string fullPath;
        private bool? isActive;
        private bool isLoaded;
        private IEyeAuraModel model;
        private readonly ICommand restoreDirectoryCommand;
        private readonly ICommand archiveDirectoryCommand;
        private bool isSelected;
        private AuraEditMode effectiveEditMode;

        static OverlayAuraViewModelBase()
        {
            // Name and Path are split from FullPath. For example, "A\\B\\C" gives Name "C" and
            // Path "A\\B". A null FullPath or a null result becomes an empty string.
            Binder.Bind(x => System.IO.Path.GetFileName(x.FullPath ?? string.Empty) ?? string.Empty).To(x => x.Name);
            Binder.Bind(x => System.IO.Path.GetDirectoryName(x.FullPath ?? string.Empty) ?? string.Empty).To(x => x.Path);
            // FullPath flows into the model only while a model is assigned, so setting FullPath
            // with no model changes only this view model.
            Binder.BindIf(x => x.Model != null, x => x.FullPath).To(x => x.Model!.FullPath);
            // The parent folder is looked up from the directory part of FullPath. The next rule
            // rebuilds FullPath from that folder's FullPath plus Name, so a folder whose path
            // changes carries this aura and its model along. When the rebuilt path is equal,
            // RaiseAndSetIfChanged ends the cycle.
            Binder.Bind(x => x.auraFolderContext.GetFolderByPath(x.Path)).To(x => x.ParentFolder);
            Binder.BindIf(x => x.ParentFolder != null, x => System.IO.Path.Combine(x.ParentFolder.FullPath, x.Name)).To(x => x.FullPath);
            // Takes whichever of the folder's own EditMode and its EffectiveEditMode is greater in
            // enum order. A folder with EditMode below its EffectiveEditMode passes on the
            // effective value. With no parent the mode falls back to the enum default.
            Binder.BindIf(x => x.ParentFolder != null, x => x.ParentFolder.EditMode <= x.ParentFolder.EffectiveEditMode ? x.ParentFolder.EffectiveEditMode : x.ParentFolder.EditMode)
                .Else(x => default(AuraEditMode))
                .To(x => x.EffectiveEditMode);
            // PropagateNullValues makes a missing model or context set Bounds to null instead of
            // keeping the last rectangle.
            Binder.Bind(x => x.Model!.Context.Bounds).PropagateNullValues().To(x => x.Bounds);
            Binder.Bind(x => BuildIcon(x.IsActive, x.IsLoaded, x.IsArchived, x.HasOverlay, x.HasOnlyTriggers, x.HasOnlyActions, x.IsInitialized, x.IsReady, x.EffectiveEditMode)).To(x => x.Icon);
            // IsReady stays null without a model, which BuildIcon treats differently from false.
            // IsInitialized instead collapses a missing model to false.
            Binder.Bind(x => (bool?)x.Model!.Context.IsReady).PropagateNullValues().To((x, v) => x.IsReady = v);
            Binder.Bind(x => (bool?)x.Model!.IsInitialized).PropagateNullValues().To((x, v) => x.IsInitialized = v.GetValueOrDefault());
        }

        public string Id => id;

        public DateTime CreatedAt => createdAt;

        [AuraProperty]
        public bool IsArchived
        {
            get => isArchived;
            protected set => this.RaiseAndSetIfChanged(ref isArchived, value, nameof(IsArchived));
        }

        public bool IsInitialized
        {
            get => isInitialized;
            private set => this.RaiseAndSetIfChanged(ref isInitialized, value, nameof(IsInitialized));
        }

        public bool? IsReady
        {
            get => isReady;
            private set => this.RaiseAndSetIfChanged(ref isReady, value, nameof(IsReady));
        }

        public IAuraFolderModel ParentFolder
        {
            get => parentFolder;
            private set => this.RaiseAndSetIfChanged(ref parentFolder, value, nameof(ParentFolder));
        }

        public Rectangle? Bounds
        {
            get => bounds;
            private set => this.RaiseAndSetIfChanged(ref bounds, value, nameof(Bounds));
        }

        /// <summary>
        /// Null whenever no model is assigned.
        /// </summary>
        public IWindowHandle? AttachedWindow => Model?.AttachedWindow;

        public ICloseController CloseController => closeController;

        public bool HasOnlyTriggers => hasOnlyTriggers.Value;

        public bool HasOnlyActions => hasOnlyActions.Value;

        public bool HasOverlay => hasOverlay.Value;

        public string? Icon
        {
            get => icon;
            private set => this.RaiseAndSetIfChanged(ref icon, value, nameof(Icon));
        }

        public string? Path
        {
            get => path;
            private set => this.RaiseAndSetIfChanged(ref path, value, nameof(Path));
        }

        public string Name
        {
            get => name;
            private set => this.RaiseAndSetIfChanged(ref name, value, nameof(Name));
        }

        [AuraProperty]
        public string FullPath
        {
            get => fullPath;
            set => this.RaiseAndSetIfChanged(ref fullPath, value, nameof(FullPath));
        }

        public bool? IsActive
        {
            get => isActive;
            protected set => this.RaiseAndSetIfChanged(ref isActive, value, nameof(IsActive));
        }

        [AuraProperty]
        public bool IsLoaded
        {
            get => isLoaded;
            protected set => this.RaiseAndSetIfChanged(ref isLoaded, value, nameof(IsLoaded));
        }

        public IEyeAuraModel? Model
        {
            get => model;
            protected set => this.RaiseAndSetIfChanged(ref model, value, nameof(Model));
        }

        IAuraContext IAuraViewModel.Model => Model;

        /// <summary>
        /// Only an explicit true counts as active for the interface. Null reads as inactive.
        /// </summary>
        bool IAuraViewModel.IsActive => IsActive == true;

        public ICommand RestoreDirectoryCommand => restoreDirectoryCommand;

        public ICommand ArchiveDirectoryCommand => archiveDirectoryCommand;

        public bool IsSelected
        {
            get => isSelected;
            set => this.RaiseAndSetIfChanged(ref isSelected, value, nameof(IsSelected));
        }

        public AuraEditMode EffectiveEditMode
        {
            get => effectiveEditMode;
            private set => this.RaiseAndSetIfChanged(ref effectiveEditMode, value, nameof(EffectiveEditMode));
        }

        public abstract System.Windows.Input.ICommand LoadAuraCommand { get; }
        
        public abstract System.Windows.Input.ICommand UnloadAuraCommand { get; }
    
        protected OverlayAuraViewModelBase(
            OverlayAuraProperties properties, 
            IAuraFolderService folderContext, 
            IClock clock, 
            [Dependency("BackgroundScheduler")] IScheduler bgScheduler, 
            [Dependency("UiScheduler")] IScheduler uiScheduler) {
            auraFolderContext = folderContext;
            this.uiScheduler = uiScheduler;
            id = properties.Id;
            // The `with { }` expression stores a shallow copy of the record, so later reassignment
            // of the caller's instance does not reach Properties.
            Properties = properties with { };
            // A default CreatedAt means the properties never had one, so the current UTC time from
            // the clock is used.
            createdAt = properties.CreatedAt == default ? clock.UtcNow : properties.CreatedAt;
            IsArchived = properties.IsArchived;
            // Re-evaluates whenever Model or its Context is replaced. Switch drops the previous
            // context's subscriptions. A null context yields an empty stream, so both flags keep
            // their last published values.
            var counts = this
                .WhenAnyValue(x => x.Model!.Context)
                .Select(
                    context =>
                        {
                            if (context == null)
                            {
                                return Observable.Empty<(int, int)>();
                            }

                            var triggersCountChanged = context.Triggers.CountChanged;
                            var onEnterActionsCountChanged = context.OnEnterActions.CountChanged;
                            var whileActiveActionsCountChanged = context.WhileActiveActions.CountChanged;
                            var onExitActionsCountChanged = context.OnExitActions.CountChanged;

                            // CombineLatest emits only after each of the four streams has produced
                            // a value. The three action counts are summed. For example, 3 triggers
                            // with 0, 0 and 0 actions gives (3, 0). Throttle then forwards only
                            // the last tuple of a burst.
                            return Observable.CombineLatest(
                                    triggersCountChanged,
                                    onEnterActionsCountChanged,
                                    whileActiveActionsCountChanged,
                                    onExitActionsCountChanged,
                                    (triggersCount, actionCount1, actionCount2, actionCount3) => (triggersCount, actionCount1 + actionCount2 + actionCount3))
                                .Throttle(UiConstants.UiThrottlingDelay, bgScheduler);
                        })
                .Switch();
            // From (3, 0), HasOnlyTriggers is true and HasOnlyActions is false. From (3, 2), both
            // flags are false.
            hasOnlyTriggers = counts
                .Select(x => x.Item1 > 0 && x.Item2 <= 0)
                .ToProperty(this, x => x.HasOnlyTriggers, scheduler: uiScheduler)
                .AddTo(Anchors);
            hasOnlyActions = counts
                .Select(x => x.Item2 > 0 && x.Item1 <= 0)
                .ToProperty(this, x => x.HasOnlyActions, scheduler: uiScheduler)
                .AddTo(Anchors);
            // The emitted count is ignored. The flag re-reads Model.Context.Cores.Count when the
            // throttled change arrives, and false is produced for a missing model or context.
            hasOverlay = this.WhenAnyValue(x => x.Model!.Context)
                .Select(
                    context => context == null
                        ? Observable.Empty<int>()
                        : context.Cores.CountChanged.Throttle(UiConstants.UiThrottlingDelay, bgScheduler))
                .Switch()
                .Select(count => Model is { Context: { Cores: { Count: > 0 } } })
                .ToProperty(this, x => x.HasOverlay, scheduler: uiScheduler)
                .AddTo(Anchors);
            // Both commands only flip IsArchived. Archiving makes BuildIcon return the archive
            // glyph ahead of every other state.
            archiveDirectoryCommand = CommandWrapper.Create(() => IsArchived = true);
            restoreDirectoryCommand = CommandWrapper.Create(() => IsArchived = false);
            // Attach must come after the fields are set, because the rules read auraFolderContext
            // and the initialised properties as soon as they are attached.
            Binder.Attach(this).AddTo(Anchors);
        }
    
        /// <summary>
        /// Checks states in priority order and returns at the first terminal one. Archived, not
        /// loaded and not-ready each stop the check with a single glyph. The overlay glyph is a
        /// prefix that the later checks add to.
        /// </summary>
        private static string BuildIcon(bool? isActive, bool isLoaded, bool isArchived, bool hasOverlay, bool hasOnlyTriggers, bool hasOnlyActions, bool isInitialized, bool? isReady, AuraEditMode editMode)
        {
            var i = new StringBuilder();
            if (isArchived)
            {
                i.Append(FontAwesomeIcon.Archive.ToIcon());
                return i.ToString();
            }

            if (!isLoaded)
            {
                i.Append($"{FontAwesomeIcon.EyeSlash.ToIcon()} ");
                return i.ToString();
            }

            // Only an explicit false shows the hourglass. A null readiness, as with no model,
            // falls through to the later checks.
            if (isReady is false)
            {
                i.Append($"{FontAwesomeIcon.Hourglass.ToIcon()} ");
                return i.ToString();
            }

            // This check does not return, so a loaded and ready aura with cores shows the picture
            // glyph followed by the next matching glyph. For example, an uninitialized aura shows
            // picture then pause.
            if (hasOverlay)
            {
                i.Append($"{FontAwesomeIcon.PictureOutline.ToIcon()} ");
            }

            if (!isInitialized)
            {
                i.Append($"{FontAwesomeIcon.Pause.ToIcon()} ");
                return i.ToString();
            }

            // Only-triggers takes priority over only-actions and over the active state. An aura
            // with triggers and no actions shows the bolt whatever IsActive is.
            if (hasOnlyTriggers)
            {
                i.Append($"{FontAwesomeIcon.Bolt.ToIcon()} ");
                return i.ToString();
            }

            if (hasOnlyActions)
            {
                i.Append($"{FontAwesomeIcon.Cogs.ToIcon()} ");
                return i.ToString();
            }

            if (isActive is true)
            {
                i.Append($"{FontAwesomeIcon.CheckCircleOutline.ToIcon()} ");
                return i.ToString();
            }
            
            // When IsActive is null, the result is empty or only the overlay prefix.
            if (isActive is false)
            {
                i.Append($"{FontAwesomeIcon.CircleOutline.ToIcon()} ");
            }

            return i.ToString();
        }
    }
}
