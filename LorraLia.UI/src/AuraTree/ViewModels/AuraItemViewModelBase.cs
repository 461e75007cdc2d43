/*
 * Tree-view model for one aura. A shared static binder keeps its name, directory, full path,
 * parent folder and edit mode in step, and copies readiness, initialization and bounds from the
 * wrapped model. Live counts of triggers, actions and cores on the model's context become the
 * HasOnlyTriggers, HasOnlyActions and HasOverlay flags. These flags, with the archive, load, ready
 * and active state, feed one icon string that BuildIcon rebuilds whenever any input changes.
 * Subscriptions are collected in Anchors, and subclasses supply the load and unload commands.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text;
using System.Windows.Input;
using DynamicData.Binding;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.UI.AuraEditor.Services;
using LorraLia.UI.Common.Models;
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

namespace LorraLia.UI.AuraTree.ViewModels;

internal abstract class AuraItemViewModelBase : AuraModelBase<OverlayAuraProperties>, IOverlayAuraTabViewModel, IAuraTreeAura
{
    /// <summary>
    /// Static so that the rules are declared once in the static constructor; each instance gets its
    /// own live bindings when the constructor calls Attach.
    /// </summary>
    private static readonly Binder<AuraItemViewModelBase> Binder;

    private readonly IAuraFolderService auraStorageController;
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
    private AuraEditMode effectiveEditMode;

    static AuraItemViewModelBase()
    {
        Binder = new Binder<AuraItemViewModelBase>();
        // Name and Path both come from FullPath; with FullPath a\b\c, Name becomes c and Path
        // becomes a\b. A null FullPath is treated as empty, so both become empty strings instead
        // of null.
        Binder.Bind(x => System.IO.Path.GetFileName(x.FullPath ?? string.Empty) ?? string.Empty).To(x => x.Name);
        Binder.Bind(x => System.IO.Path.GetDirectoryName(x.FullPath ?? string.Empty) ?? string.Empty).To(x => x.Path);

        Binder.BindIf(x => x.Model != null, x => x.FullPath).To(x => x.Model.FullPath);

        // Path resolves the parent folder through the folder service, and the next rule rebuilds
        // FullPath from that folder's FullPath plus Name, so a renamed parent carries this aura
        // along. The loop FullPath to Name to FullPath settles because recombining gives the same
        // string and the FullPath setter ignores equal values.
        Binder.Bind(x => x.auraStorageController.GetFolderByPath(x.Path)).To(x => x.ParentFolder);
        Binder.BindIf(x => x.ParentFolder != null, x => System.IO.Path.Combine(x.ParentFolder.FullPath, x.Name)).To(x => x.FullPath);

        // Takes the larger of the parent's own EditMode and its EffectiveEditMode by enum order,
        // so a mode set higher up the tree is inherited unless the parent sets a higher one;
        // without a parent the mode is None.
        Binder.BindIf(x => x.ParentFolder != null,
                x => x.ParentFolder.EditMode <= x.ParentFolder.EffectiveEditMode ? x.ParentFolder.EffectiveEditMode : x.ParentFolder.EditMode)
            .Else(x => AuraEditMode.None)
            .To((x, m) => x.EffectiveEditMode = m);
        
        Binder.Bind(x => x.Model.Context.Bounds).PropagateNullValues().To(x => x.Bounds);

        Binder.Bind(x => BuildIcon(
                x.IsActive,
                x.IsLoaded,
                x.IsArchived,
                x.HasOverlay,
                x.HasOnlyTriggers,
                x.HasOnlyActions,
                x.IsInitialized,
                x.IsReady,
                x.EffectiveEditMode))
            .To(x => x.Icon);
        // Cast to bool? so that a missing model or context can arrive as null; IsReady keeps that
        // null, while IsInitialized maps it to false.
        Binder.Bind(x => (bool?) x.Model.Context.IsReady).PropagateNullValues().To((x, m) => x.IsReady = m);
        Binder.Bind(x => (bool?) x.Model.IsInitialized).PropagateNullValues().To((x, m) => x.IsInitialized = m ?? false);
    }

    protected AuraItemViewModelBase(
        OverlayAuraProperties model,
        IAuraFolderService auraStorageController,
        IClock clock,
        [Dependency("BackgroundScheduler")] IScheduler observeScheduler,
        [Dependency("UiScheduler")] IScheduler uiScheduler)
    {
        this.auraStorageController = auraStorageController;
        this.uiScheduler = uiScheduler;
        id = model.Id;
        // The record is copied with a with expression, so later edits to Properties do not change
        // the caller's record instance.
        Properties = model with { };

        // A default CreatedAt is treated as unset and replaced with the current clock time.
        createdAt = model.CreatedAt == default ? clock.UtcNow : model.CreatedAt;

        IsArchived = model.IsArchived;
        // Emits (trigger count, total action count) for the current context, with enter,
        // while-active and exit actions summed. Switch drops the previous context's subscription
        // when Context changes, and a null context emits nothing. Throttling on the background
        // scheduler merges bursts of count changes into one update.
        var contextCounters = this
            .WhenAnyValue(x => x.Model.Context)
            .Select(
                ctx =>
                {
                    if (ctx == null)
                    {
                        return Observable.Empty<(int, int)>();
                    }

                    return Observable.CombineLatest(
                            ctx.Triggers.CountChanged,
                            ctx.OnEnterActions.CountChanged,
                            ctx.WhileActiveActions.CountChanged,
                            ctx.OnExitActions.CountChanged,
                            (triggers, enter, active, exit) => (triggers, enter + active + exit))
                        .Throttle(UiConstants.UiThrottlingDelay, observeScheduler);
                })
            .Switch();
        // True only with at least one trigger and no actions; (2, 0) gives true and (2, 1) gives
        // false. Values are delivered on the UI scheduler.
        hasOnlyTriggers = contextCounters
            .Select(x => x is {Item1: > 0, Item2: <= 0})
            .ToProperty(this, x => x.HasOnlyTriggers, uiScheduler)
            .AddTo(Anchors);
        
        // Mirror of the trigger rule: (0, 3) gives true and (1, 3) gives false.
        hasOnlyActions = contextCounters
            .Select(x => x is {Item2: > 0, Item1: <= 0})
            .ToProperty(this, x => x.HasOnlyActions, uiScheduler)
            .AddTo(Anchors);

        hasOverlay = this
            .WhenAnyValue(x => x.Model.Context)
            .Select(
                ctx =>
                {
                    if (ctx == null)
                    {
                        return Observable.Empty<int>();
                    }

                    // The count emission is used only as a signal; the next step re-reads Cores
                    // from the current Model, so the flag reflects the count at evaluation time.
                    return ctx.Cores.CountChanged.Throttle(UiConstants.UiThrottlingDelay, observeScheduler);
                })
            .Switch()
            .Select(_ => Model?.Context is {Cores: {Count: > 0}})
            .ToProperty(this, x => x.HasOverlay, uiScheduler)
            .AddTo(Anchors);

        // Both commands only flip IsArchived; the resulting change notification is what updates
        // the icon through the binder.
        ArchiveDirectoryCommand = CommandWrapper.Create(() => IsArchived = true);
        RestoreDirectoryCommand = CommandWrapper.Create(() => IsArchived = false);

        // Attached last because the icon rule reads HasOverlay, HasOnlyTriggers and
        // HasOnlyActions, which dereference the helpers created above.
        Binder.Attach(this).AddTo(Anchors);
    }

    public string Id => id;

    public DateTime CreatedAt => createdAt;

    [AuraProperty]
    public bool IsArchived
    {
        get => isArchived;
        set
        {
            if (isArchived == value)
            {
                return;
            }
            isArchived = value;
            RaisePropertyChanged();
        }
    }

    public bool IsInitialized
    {
        get => isInitialized;
        protected set
        {
            if (isInitialized == value)
            {
                return;
            }
            isInitialized = value;
            RaisePropertyChanged();
        }
    }

    public bool? IsReady
    {
        get => isReady;
        set
        {
            if (isReady == value)
            {
                return;
            }
            isReady = value;
            RaisePropertyChanged();
        }
    }

    public IAuraFolderModel ParentFolder
    {
        get => parentFolder;
        private set
        {
            if (Equals(parentFolder, value))
            {
                return;
            }

            parentFolder = value;
            RaisePropertyChanged();
        }
    }

    public Rectangle? Bounds
    {
        get => bounds;
        protected set
        {
            if (Equals(bounds, value))
            {
                return;
            }

            bounds = value;
            RaisePropertyChanged();
        }
    }

    public IWindowHandle AttachedWindow
    {
        get
        {
            // Returns null unless the model can carry a context. The context is then hard-cast, so
            // a context that does not implement IHasAttachedWindow throws InvalidCastException
            // instead of returning null.
            if (Model is not ICanSetContext ctxModel)
            {
                return null;
            }

            var ctx = (IHasAttachedWindow) ctxModel.Context;
            return ctx == null
                ? null
                : ctx.AttachedWindow;
        }
    }

    public ICloseController CloseController
    {
        get => closeController;
        set
        {
            if (Equals(closeController, value))
            {
                return;
            }

            closeController = value;
            RaisePropertyChanged();
        }
    }


    public bool HasOnlyTriggers => hasOnlyTriggers.Value;

    public bool HasOnlyActions => hasOnlyActions.Value;

    public bool HasOverlay => hasOverlay.Value;

    public string Icon
    {
        get => icon;
        private set
        {
            if (icon == value)
            {
                return;
            }

            icon = value;
            RaisePropertyChanged();
        }
    }

    public string Path
    {
        get => path;
        private set
        {
            if (path == value)
            {
                return;
            }

            path = value;
            RaisePropertyChanged();
        }
    }

    public string Name
    {
        get => name;
        set
        {
            if (name == value)
            {
                return;
            }

            name = value;
            RaisePropertyChanged();
        }
    }

    [AuraProperty]
    public string FullPath
    {
        get => fullPath;
        set
        {
            // Compared ordinally, so a rename that only changes letter case still counts as a
            // change and reaches the Name, Path and model bindings.
            if (string.Equals(fullPath, value, StringComparison.Ordinal))
            {
                return;
            }

            fullPath = value;
            RaisePropertyChanged();
        }
    }

    public bool? IsActive
    {
        get => isActive;
        protected set
        {
            if (IsActive == value)
            {
                return;
            }

            isActive = value;
            RaisePropertyChanged();
        }
    }

    [AuraProperty]
    public bool IsLoaded => isLoaded;

    public IEyeAuraModel Model { get; } = default;

    public ICommand RestoreDirectoryCommand { get; }

    public ICommand ArchiveDirectoryCommand { get; }

    public bool IsSelected { get; } = default;

    public AuraEditMode EffectiveEditMode
    {
        get => effectiveEditMode;
        private set
        {
            if (effectiveEditMode == value)
            {
                return;
            }
            effectiveEditMode = value;
            RaisePropertyChanged();
        }
    }

    public abstract ICommand LoadAuraCommand { get; }

    public abstract ICommand UnloadAuraCommand { get; }

    /// <summary>
    /// Picks glyphs by priority: archived, then not loaded, then explicitly not ready. A null
    /// isReady falls through to the normal branch. Otherwise the image glyph is added for an
    /// overlay, followed by at most one status glyph. For example, a loaded, initialized aura with
    /// an overlay and only triggers gets Image then Bolt.
    /// </summary>
    private static string BuildIcon(
        bool? isActive,
        bool isLoaded,
        bool isArchived,
        bool hasOverlay,
        bool hasOnlyTriggers,
        bool hasOnlyActions,
        bool isInitialized,
        bool? isReady,
        AuraEditMode effectiveEditMode)
    {
        var builder = new StringBuilder();
        if (isArchived)
        {
            builder.Append(FontAwesomeIcon.Archive.ToIcon());
        }
        else if (!isLoaded)
        {
            builder.Append(FontAwesomeIcon.EyeSlash.ToIcon() + "");
        }
        else if (isReady == false)
        {
            builder.Append(FontAwesomeIcon.Hourglass.ToIcon() + "");
        }
        else
        {
            if (hasOverlay)
            {
                builder.Append(FontAwesomeIcon.Image.ToIcon() + "");
            }

            // Not being initialized outranks every later status, so an aura with only triggers
            // shows Pause until it is initialized. If no status matches, for example when isActive
            // is null, only the overlay glyph or an empty string remains.
            if (!isInitialized)
            {
                builder.Append(FontAwesomeIcon.Pause.ToIcon() + "");
            }
            else if (hasOnlyTriggers)
            {
                builder.Append(FontAwesomeIcon.Bolt.ToIcon() + "");
            }
            else if (hasOnlyActions)
            {
                builder.Append(FontAwesomeIcon.Cogs.ToIcon() + "");
            }
            else if (isActive == true)
            {
                builder.Append(FontAwesomeIcon.CheckCircleOutline.ToIcon() + "");
            }
            else if (isActive == false)
            {
                builder.Append(FontAwesomeIcon.CircleOutline.ToIcon() + "");
            }
        }

        return builder.ToString();
    }
}
