/*
 * Holds one aura's loaded settings and the state derived from them. VisitLoad sends each section
 * of AuraModelProperties to its own loader; the loaders feed the cores, the triggers and three
 * action groups. A static Binder recomputes Name, Path, HasProxies, IsReady and IsPaused whenever
 * the loaders, the workspace or the pause latch change. Child models come from the model factory
 * with this instance passed in, and runtime values live in the keyed Variables cache, which the
 * indexer reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using LorraLia.Shared;
using LorraLia.Shared.Bindings;
using LorraLia.Shared.Model;
using LorraLia.Shared.Services;
using LorraLia.UI.Core.Services;
using PoeShared;
using PoeShared.Modularity;
using PoeShared.Native;
using PoeShared.Scaffolding;
using PoeShared.Services;
using PropertyBinder;
using ReactiveUI;
namespace LorraLia.UI.Core.Models;

internal sealed class AuraModelViewModel : AuraModelBase<AuraModelProperties>, IEyeAuraModel
  {
    /// <summary>
    /// Static, so every instance shares one binder, and its rules are declared once in the static
    /// constructor.
    /// </summary>
    private static readonly Binder<AuraModelViewModel> Binder = new Binder<AuraModelViewModel>();
    private static readonly TimeSpan ThrottlePeriod = TimeSpan.FromMilliseconds(500);

    private readonly IClock clock;
    private readonly IEyeAuraWorkspace workspace;
    private readonly IAuraPropertiesLoader<IAuraCore> coresLoader;
    private readonly ComplexAuraCore cores;
    private readonly IAuraModelFactory modelFactory;
    private readonly ObservableAsPropertyHelper<bool> isInitialized;
    private readonly SourceCache<IAuraModel, string> childrenById;
    private readonly ComplexAuraAction onEnterActions;
    private readonly IAuraPropertiesLoader<IAuraAction> onEnterActionsLoader;
    private readonly ComplexAuraAction onExitActions;
    private readonly IAuraPropertiesLoader<IAuraAction> onExitActionsLoader;
    /// <summary>
    /// IsPaused reads this latch's IsBusy, so Pause() and VisitLoad both pause the aura for as long
    /// as they hold a lease.
    /// </summary>
    private readonly ISharedResourceLatch pauseLatch;
    private readonly IAuraActivation activation;
    private readonly IAuraPropertiesLoader<IAuraTrigger> triggersLoader;
    private readonly ComplexAuraTrigger triggers;
    private readonly ComplexAuraAction whileActiveActions;
    private readonly IAuraPropertiesLoader<IAuraAction> whileActiveActionsLoader;
    /// <summary>
    /// The public properties return these interface views instead of the concrete composite fields.
    /// </summary>
    private readonly IComplexAuraCore coresView;
    private readonly IComplexAuraTrigger triggersView;
    private readonly IComplexAuraAction onEnterActionsView;
    private readonly IComplexAuraAction whileActiveActionsView;
    private readonly IComplexAuraAction onExitActionsView;
    private bool isSelected;

    static AuraModelViewModel()
    {
      // FullPath is split into Name and Path, and a null FullPath falls back to an empty string.
      // For example, "Group/Aura" gives Name "Aura" and Path "Group".
      Binder.Bind(x => System.IO.Path.GetFileName(x.FullPath ?? string.Empty) ?? string.Empty).To(x => x.Name);
      Binder.Bind(x => System.IO.Path.GetDirectoryName(x.FullPath ?? string.Empty) ?? string.Empty).To(x => x.Path);
      Binder.Bind(x => x.Name).To(x => x.activation.Name);
      // True while any one of the five loaders still reports proxies.
      Binder.Bind(x => x.coresLoader.HasProxies ||
                       x.triggersLoader.HasProxies ||
                       x.onEnterActionsLoader.HasProxies ||
                       x.onExitActionsLoader.HasProxies ||
                       x.whileActiveActionsLoader.HasProxies)
        .To(x => x.HasProxies);
      // Ready only when no property load is running, no loader is loading and no proxies remain.
      Binder.Bind(x => !x.IsLoadingProperties &&
                       !x.HasProxies &&
                       !x.coresLoader.IsLoading &&
                       !x.triggersLoader.IsLoading &&
                       !x.onEnterActionsLoader.IsLoading &&
                       !x.onExitActionsLoader.IsLoading &&
                       !x.whileActiveActionsLoader.IsLoading)
        .To(x => x.IsReady);
      // An aura with zero triggers and zero actions is paused only by the workspace, the latch or
      // proxies. Any other aura is also paused until it is initialized and while it has no
      // triggers. For example, 0 triggers with 2 OnEnter actions takes the Else branch and is
      // paused, while 0 triggers with 0 actions is not paused unless the workspace or the latch
      // says so.
      Binder.BindIf(
          x => x.triggers.Count <= 0 && x.onEnterActions.Count + x.whileActiveActions.Count + x.onExitActions.Count <= 0,
          x => x.workspace.IsPaused || x.pauseLatch.IsBusy || x.HasProxies)
        .Else(x => !x.IsInitialized || x.HasProxies || x.workspace.IsPaused || x.pauseLatch.IsBusy || x.triggers.Count <= 0)
        .To(x => x.IsPaused);
      // Keeps the trigger composite's combining rule in step with the loaded TriggersCondition.
      Binder.Bind(x => x.TriggersCondition).To(x => x.triggers.Condition);
    }

    public IAuraModelController AuraModelController { get; }
    
    public bool IsPaused { get; set; }
    
    public bool HasProxies { get; private set; }
    
    public bool IsActive { get; set; }
    
    public bool IsReady { get; private set; }
    
    public bool IsInitialized => isInitialized.Value;
    
    public object this[string key]
    {
      get
      {
        var item = Variables.Lookup(key);
        // A missing key and a stored null both return null, so callers cannot tell them apart.
        return item.HasValue ? item.Value.Value : null;
      }
    }

    public IAuraBindingsEditor BindingsEditor { get; }

    /// <summary>
    /// Entries are keyed by the pair's Key, so the cache holds one entry per variable name.
    /// </summary>
    public SourceCache<KeyValuePair<string, object>, string> Variables { get; } = new SourceCache<KeyValuePair<string, object>, string>(x => x.Key);

    public IObservableCache<IAuraModel, string> ChildrenById => childrenById;

    public IComplexAuraCore Cores => coresView;

    public IComplexAuraTrigger Triggers => triggersView;

    public IComplexAuraAction OnEnterActions => onEnterActionsView;

    public IComplexAuraAction WhileActiveActions => whileActiveActionsView;

    public IComplexAuraAction OnExitActions => onExitActionsView;

    [AuraProperty]
    public AuraEvaluatorConditionType TriggersCondition { get; private set; }

    [AuraProperty]
    public bool WhileActiveActionsCanBeInterrupted { get; private set; }

    public string Name { get; private set; }

    public string Path { get; private set; }

    [AuraProperty]
    public string FullPath { get; private set; }

    public Rectangle? Bounds { get; private set; }

    public IWindowHandle AttachedWindow { get; private set; }

    public DateTime CreatedAt { get; private set; }

    public DateTime ModifiedAt { get; private set; }

    public ISharedContext SharedContext { get; }

    public bool IsSelected
    {
      get => isSelected;
      set
      {
        // PropertyChanged is raised only when the value actually changes.
        if (isSelected == value)
          return;
        isSelected = value;
        RaisePropertyChanged("IsSelected");
      }
    }

    /// <summary>
    /// The lease keeps the latch busy, and with it IsPaused true, until it is disposed.
    /// </summary>
    public IDisposable Pause() => pauseLatch.Rent();

    public T CreateModel<T>(IAuraProperties auraProperties) where T : IAuraModel
    {
      // Wraps the raw properties in config metadata and passes them to the overload below.
      PoeConfigMetadata<IAuraProperties> model = new PoeConfigMetadata<IAuraProperties>(auraProperties);
      return this.CreateModel<T>(model);
    }

    /// <summary>
    /// The factory receives this model along with the config, so every created model is tied to
    /// this instance.
    /// </summary>
    public T CreateModel<T>(PoeConfigMetadata<IAuraProperties> config) where T : IAuraModel => modelFactory.CreateTypedModel<T>(this, config);

    /// <summary>
    /// The latch lease lasts until the method ends, so the aura stays paused while the loaders are
    /// replaced. A null section becomes an empty sequence through EmptyIfNull, which gives that
    /// loader empty properties instead of null.
    /// </summary>
    protected override void VisitLoad(AuraModelProperties properties)
    {
      using IDisposable disableTracking = pauseLatch.Rent();
      FullPath = properties.FullPath;
      ModifiedAt = properties.ModifiedAt;
      onEnterActionsLoader.SetProperties(properties.OnEnterActionProperties.EmptyIfNull());
      coresLoader.SetProperties(properties.CoresProperties.EmptyIfNull());
      TriggersCondition = properties.TriggersConditionType;
      WhileActiveActionsCanBeInterrupted = properties.WhileActiveActionsCanBeInterrupted;
      triggersLoader.SetProperties(properties.TriggerProperties.EmptyIfNull());
      whileActiveActionsLoader.SetProperties(properties.WhileActiveActionProperties.EmptyIfNull());
      onExitActionsLoader.SetProperties(properties.OnExitActionProperties.EmptyIfNull());
    }

    private async Task<bool> TryBeginOperationAsync(CancellationToken cancellationToken, SingleAssignmentDisposable quotaAnchors)
    {
      bool shouldBecomeActive;
      try
      {
        IDisposable pauseHandle = await Task.Run(() => workspace.BeginOperationAsync(cancellationToken), cancellationToken);
        quotaAnchors.Disposable = Disposable.Create(() => pauseHandle.Dispose());
        shouldBecomeActive = true;
      }
      catch (Exception)
      {
        shouldBecomeActive = false;
      }
      return shouldBecomeActive;
    }
  }
