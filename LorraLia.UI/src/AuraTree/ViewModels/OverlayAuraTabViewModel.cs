/*
 * Presents one overlay aura as an item in a folder tree, keeping its name, folder, full path, edit
 * mode, bounds and readiness in step with a backing model, and summarising its state as an icon
 * string. A static Binder declares the property rules once, and each instance attaches them at the
 * end of its constructor. The constructor also builds throttled reactive counts of triggers,
 * actions and overlay cores that feed the icon. Subclasses supply the load and unload commands and
 * set Model and IsLoaded through their protected setters. The archive and restore commands only
 * flip IsArchived.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Text;
using System.Windows.Input;
using DynamicData.Binding;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Triggers.AuraIsActive;
using PoeShared;
using PoeShared.Native;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI;
using PropertyBinder;
using ReactiveUI;
using Unity;

namespace LorraLia.UI.AuraTree.ViewModels;

internal abstract class OverlayAuraTabViewModel : AuraModelBase<OverlayAuraProperties>, IOverlayAuraTabViewModel, AuraItemViewModel
{
    /// <summary>
    /// Shared by all instances: the rules are registered in the static constructor and attached to
    /// each instance by Binder.Attach, whose subscription is disposed with Anchors.
    /// </summary>
    private static readonly Binder<OverlayAuraTabViewModel> Binder = new Binder<OverlayAuraTabViewModel>();
    private readonly AuraFolderService2 folderService;
    /// <summary>
    /// These three are fed by observable pipelines built in the constructor, and their values are
    /// delivered on uiScheduler.
    /// </summary>
    private readonly ObservableAsPropertyHelper<bool> hasOnlyTriggers;
    private readonly ObservableAsPropertyHelper<bool> hasOnlyActions;
    private readonly ObservableAsPropertyHelper<bool> hasOverlay;

    private readonly IScheduler uiScheduler;

    private readonly string id;
    private readonly DateTime createdAt;
    private bool isArchived;
    private bool isInitialized;
    private bool? isReady;
    private IAuraFolderModel parentFolder;
    private Rectangle? bounds;
    private ICloseController closeController_;
    private string icon;
    private string path;
    private string name;
    private string fullPath;
    private bool? isActive;
    private bool isLoaded;
    private IEyeAuraModel model;
    private AuraEditMode effectiveEditMode;

    static OverlayAuraTabViewModel()
    {
        // Null FullPath is treated as empty, and null results fall back to empty strings. For
        // FullPath @"Group\Timer", Name becomes "Timer" and Path becomes "Group".
        Binder.Bind(x => System.IO.Path.GetFileName(x.FullPath ?? string.Empty) ?? string.Empty).To(x => x.Name);
        Binder.Bind(x => System.IO.Path.GetDirectoryName(x.FullPath ?? string.Empty) ?? string.Empty).To(x => x.Path);
        // FullPath is pushed into the model only while a model exists. With no model, nothing is
        // written.
        Binder.BindIf(x => x.Model != null, x => x.FullPath).To(x => x.Model.FullPath);
        // This forms a loop: FullPath sets Path, Path looks up ParentFolder, and ParentFolder
        // rebuilds FullPath from the folder's own FullPath plus Name. When a parent folder's path
        // changes, this item's FullPath follows it. The loop stops once a value repeats, because
        // RaiseAndSetIfChanged raises no further change.
        Binder.Bind(x => x.folderService.GetFolderByPath(x.Path)).To(x => x.ParentFolder);
        Binder.BindIf(x => x.ParentFolder != null, x => System.IO.Path.Combine(x.ParentFolder.FullPath, x.Name)).To(x => x.FullPath);
        // Takes the greater of the parent's EditMode and EffectiveEditMode, so a mode set higher
        // up the tree is inherited. With no parent, the default mode is used.
        Binder.BindIf(x => x.ParentFolder != null, x => x.ParentFolder.EditMode <= x.ParentFolder.EffectiveEditMode ? x.ParentFolder.EffectiveEditMode : x.ParentFolder.EditMode)
            .Else(x => default(AuraEditMode))
            .To(x => x.EffectiveEditMode);
        // With PropagateNullValues, a missing model or context sets Bounds to null instead of
        // leaving the old value.
        Binder.Bind(x => x.Model.Context.Bounds).PropagateNullValues().To(x => x.Bounds);
        // The icon is rebuilt whenever any of these nine inputs changes.
        Binder.Bind(x => BuildInfoText(x.IsActive, x.IsLoaded, x.IsArchived, x.HasOverlay, x.HasOnlyTriggers, x.HasOnlyActions, x.IsInitialized, x.IsReady, x.EffectiveEditMode)).To(x => x.Icon);
        Binder.Bind(x => (bool?)x.Model.Context.IsReady).PropagateNullValues().To((x, v) => x.IsReady = v);
        // A missing model leaves IsReady null, but IsInitialized falls back to false.
        Binder.Bind(x => (bool?)x.Model.IsInitialized).PropagateNullValues().To((x, v) => x.IsInitialized = v.GetValueOrDefault());
        // IsActive is null while there is no model or it is not initialized, so the icon shows no
        // state marker then.
        Binder.BindIf(x => x.Model != null, x => x.IsInitialized ? x.Model.IsActive : default(bool?)).Else(_ => default(bool?)).To(x => x.IsActive);
    }

    protected OverlayAuraTabViewModel(
        OverlayAuraProperties aura,
        AuraFolderService2 folderService,
        IClock clock,
        [Dependency("BackgroundScheduler")] IScheduler bgScheduler,
        [Dependency("UiScheduler")] IScheduler uiScheduler)
    {
        this.folderService = folderService;
        this.uiScheduler = uiScheduler;

        id = aura.Id;

        // The record is copied with an empty with-expression, so this instance holds its own
        // Properties object rather than the caller's.
        Properties = aura with { };
        // A default CreatedAt means the aura was never stamped, so the clock's current UTC time is
        // used instead.
        createdAt = aura.CreatedAt == default ? clock.UtcNow : aura.CreatedAt;
        IsArchived = aura.IsArchived;

        // For each new context, this combines its four count streams into a pair of trigger count
        // and total action count. Switch drops the previous context's streams, and a null context
        // emits nothing, so the last flags stay. CombineLatest emits only after all four counts
        // have reported once. For example, 2 triggers and 0+0+0 actions gives (2, 0), which sets
        // HasOnlyTriggers true.
        var triggerAndActionCounts = this.WhenAnyValue(x => x.Model.Context)
            .Select(context => context == null
                ? Observable.Empty<(int, int)>()
                : Observable.CombineLatest(
                        context.Triggers.CountChanged,
                        context.OnEnterActions.CountChanged,
                        context.WhileActiveActions.CountChanged,
                        context.OnExitActions.CountChanged,
                        (triggers, onEnter, whileActive, onExit) => (triggers, onEnter + whileActive + onExit))
                    .Throttle(UiConstants.UiThrottlingDelay, bgScheduler))
            .Switch();

        hasOnlyTriggers = triggerAndActionCounts
            .Select(x => x.Item1 > 0 && x.Item2 <= 0)
            .ToProperty(this, x => x.HasOnlyTriggers, uiScheduler)
            .AddTo(Anchors);
        hasOnlyActions = triggerAndActionCounts
            .Select(x => x.Item2 > 0 && x.Item1 <= 0)
            .ToProperty(this, x => x.HasOnlyActions, uiScheduler)
            .AddTo(Anchors);

        // The throttled count only acts as a tick. The value is reread from the current model's
        // Cores, so it reflects the latest model even if the model changed during the delay.
        hasOverlay = this.WhenAnyValue(x => x.Model.Context)
            .Select(context => context == null
                ? Observable.Empty<int>()
                : context.Cores.CountChanged.Throttle(UiConstants.UiThrottlingDelay, bgScheduler))
            .Switch()
            .Select(_ => Model?.Context?.Cores?.Count > 0)
            .ToProperty(this, x => x.HasOverlay, uiScheduler)
            .AddTo(Anchors);

        ArchiveDirectoryCommand = CommandWrapper.Create(() => IsArchived = true);
        RestoreDirectoryCommand = CommandWrapper.Create(() => IsArchived = false);

        // This must run after folderService is assigned, because the ParentFolder rule calls it as
        // soon as the bindings are attached.
        Binder.Attach(this).AddTo(Anchors);
    }

    public abstract ICommand LoadAuraCommand { get; }

    public abstract ICommand UnloadAuraCommand { get; }

    public string Id => id;

    public DateTime CreatedAt => createdAt;
    
    [AuraProperty]
    public bool IsArchived
    {
        get => isArchived;
        private set => RaiseAndSetIfChanged(ref isArchived, value);
    }
    
    public bool IsInitialized
    {
        get => isInitialized;
        private set => RaiseAndSetIfChanged(ref isInitialized, value);
    }

    public bool? IsReady
    {
        get => isReady;
        private set => RaiseAndSetIfChanged(ref isReady, value);
    }

    public IAuraFolderModel ParentFolder
    {
        get => parentFolder;
        private set => RaiseAndSetIfChanged(ref parentFolder, value);
    }

    public Rectangle? Bounds
    {
        get => bounds;
        private set => RaiseAndSetIfChanged(ref bounds, value);
    }

    /// <summary>
    /// This is computed on each read. The Model setter raises a change notification for it, because
    /// it depends only on Model.
    /// </summary>
    public IWindowHandle AttachedWindow => (Model as ICanSetContext)?.Context is IHasAttachedWindow window ? window.AttachedWindow : default;

    public ICloseController CloseController => closeController_;

    public bool HasOnlyTriggers => hasOnlyTriggers.Value;

    public bool HasOnlyActions => hasOnlyActions.Value;

    public bool HasOverlay => hasOverlay.Value;

    public string Icon
    {
        get => icon;
        private set => RaiseAndSetIfChanged(ref icon, value);
    }

    public string Path
    {
        get => path;
        set => RaiseAndSetIfChanged(ref path, value);
    }

    public string Name
    {
        get => name;
        private set => RaiseAndSetIfChanged(ref name, value);
    }

    [AuraProperty]
    public string FullPath
    {
        get => fullPath;
        set => RaiseAndSetIfChanged(ref fullPath, value);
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
        protected set => RaiseAndSetIfChanged(ref isLoaded, value);
    }

    public IEyeAuraModel Model
    {
        get => model;
        protected set
        {
            if (RaiseAndSetIfChanged(ref model, value))
            {
                RaisePropertyChanged(nameof(AttachedWindow));
            }
        }
    }

    public ICommand RestoreDirectoryCommand { get; }

    public ICommand ArchiveDirectoryCommand { get; }

    /// <summary>
    /// Plain auto-property: changes raise no property change notification.
    /// </summary>
    public bool IsSelected { get; internal set; }

    public AuraEditMode EffectiveEditMode
    {
        get => effectiveEditMode;
        private set => RaiseAndSetIfChanged(ref effectiveEditMode, value);
    }

    /// <summary>
    /// Checks run in priority order: archived, then not loaded, then explicitly not ready. A null
    /// isReady counts as ready. Otherwise an optional overlay marker is followed by at most one
    /// status marker. For example, a loaded aura that is initialized, has only triggers, has an
    /// overlay and has isReady null gets the picture marker followed by the flash marker.
    /// </summary>
    private static string BuildInfoText(bool? isActive, bool isLoaded, bool isArchived, bool hasOverlay, bool hasOnlyTriggers, bool hasOnlyActions, bool isInitialized, bool? isReady, AuraEditMode editMode)
    {
        var result = new StringBuilder();
        if (isArchived)
        {
            result.Append(FontAwesome.WPF.FontAwesomeIcon.Archive.ToIcon());
        }
        else if (!isLoaded)
        {
            result.Append($"{FontAwesome.WPF.FontAwesomeIcon.EyeSlash.ToIcon()} ");
        }
        else if (isReady == false)
        {
            result.Append($"{FontAwesome.WPF.FontAwesomeIcon.Hourglass.ToIcon()} ");
        }
        else
        {
            if (hasOverlay)
            {
                result.Append($"{FontAwesome.WPF.FontAwesomeIcon.PictureOutline.ToIcon()} ");
            }

            // Not initialized takes precedence over the trigger, action and active markers. A null
            // isActive adds no status marker.
            if (!isInitialized)
            {
                result.Append($"{FontAwesome.WPF.FontAwesomeIcon.Pause.ToIcon()} ");
            }
            else if (hasOnlyTriggers)
            {
                result.Append($"{FontAwesome.WPF.FontAwesomeIcon.Flash.ToIcon()} ");
            }
            else if (hasOnlyActions)
            {
                result.Append($"{FontAwesome.WPF.FontAwesomeIcon.Cogs.ToIcon()} ");
            }
            else if (isActive == true)
            {
                result.Append($"{FontAwesome.WPF.FontAwesomeIcon.CheckCircle.ToIcon()} ");
            }
            else if (isActive == false)
            {
                result.Append($"{FontAwesome.WPF.FontAwesomeIcon.CircleOutline.ToIcon()} ");
            }
        }

        return result.ToString();
    }
}
