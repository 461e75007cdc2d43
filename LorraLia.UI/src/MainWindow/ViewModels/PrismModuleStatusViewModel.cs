/*
 * Shows the load state of each module in the Prism catalog and offers commands to load one module
 * or all of them. Whenever a module load completes, the whole catalog is re-read into fresh
 * snapshots. Those snapshots are diffed into a cache keyed by module name on the UI scheduler, and
 * the bound Modules list and AllModulesLoaded both follow that cache. Each load runs on a
 * thread-pool task while holding the shared UI resource latch.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using DynamicData;
using LorraLia.UI.MainWindow.Models;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.Squirrel.Update;
using Prism.Commands;
using Prism.Modularity;
using ReactiveUI;
using Unity;

namespace LorraLia.UI.MainWindow.ViewModels;

internal sealed class PrismModuleStatusViewModel : DisposableReactiveObject, IMainWindowViewModel
{
    private static readonly IFluentLog Log = typeof(PrismModuleStatusViewModel).PrepareLogger();

    private readonly IUiSharedResourceLatch sharedResourceLatch;

    private readonly IModuleManager moduleManager;
    private readonly SourceCache<PrismModuleStatus, string> statuses;
    private readonly ObservableAsPropertyHelper<bool> allModulesLoaded;
    private readonly ReadOnlyObservableCollection<PrismModuleStatus> statusesRef;
    private readonly ICommand loadModule;
    private readonly ICommand loadAllModules;
    private readonly bool isVisible;

    public PrismModuleStatusViewModel(
        IModuleManager moduleManager,
        IModuleCatalog moduleCatalog,
        IUiSharedResourceLatch sharedResourceLatch,
        IAppArguments appArguments,
        IAppUpdateManager appUpdateManager,
        [Dependency("UiScheduler")] IScheduler uiScheduler)
    {
        this.moduleManager = moduleManager;
        this.sharedResourceLatch = sharedResourceLatch;
        
        Log.Debug(() => $"Prism module manager loaded");
        // Visibility is fixed at construction from the debug flag.
        isVisible = AppConstants.IsDebugMode;

        // EditDiff uses the ModuleName key together with PrismModuleStatus equality to decide
        // which entries were added, replaced or removed.
        statuses = new SourceCache<PrismModuleStatus,string>(x => x.ModuleName).AddTo(Anchors);
        statuses.Connect().Bind(out var modules).Subscribe().AddTo(Anchors);
        statusesRef = modules;
        // Recomputed on each cache change. The cache is filled only by the completion handler
        // below, so an empty cache gives false until the first load completes.
        allModulesLoaded = statuses.Connect().Select(_ => modules.Any() && modules.All(x => x.IsLoaded)).ToProperty(this, x => x.AllModulesLoaded, false, scheduler: ImmediateScheduler.Instance).AddTo(Anchors);

        // Each completion re-reads the whole catalog rather than patching one entry, so state
        // changes of other modules are picked up too. The snapshots are built on the raising
        // thread and applied on the UI scheduler.
        Observable.FromEventPattern<LoadModuleCompletedEventArgs>(x => moduleManager.LoadModuleCompleted += x, x => moduleManager.LoadModuleCompleted -= x)
            .Select(_ => moduleCatalog.Modules.Select(x => new PrismModuleStatus(x)).ToArray())
            .ObserveOn(uiScheduler)
            .Subscribe(x => statuses.EditDiff(x))
            .AddTo(Anchors);

        Task ProcessStatus(PrismModuleStatus status)
        {
            return Task.Run(() => LoadModule(status));
        }

        loadAllModules = CommandWrapper.Create(
                async () =>
                {
                    // Takes the not-loaded entries as of the last completion event, at the moment
                    // the command runs.
                    var toLoad = statuses.Items.Where(x => !x.IsLoaded).ToArray();
                    Log.Debug(() => $"Start loading modules: {toLoad.DumpToString()}");
                    await toLoad.ForEachAsync(ProcessStatus);
                })
            .AddTo(Anchors);
        
        loadModule = new DelegateCommand<PrismModuleStatus>(LoadModuleInBackground, CanLoadModule);
    }
        
    public ReadOnlyObservableCollection<PrismModuleStatus> Modules => statusesRef;

    public bool AllModulesLoaded => allModulesLoaded.Value;

    public ICommand LoadModuleCommand => loadModule;

    public ICommand LoadAllModulesCommand => loadAllModules;

    public bool IsVisible => isVisible;

    /// <summary>
    /// A null parameter or an already loaded snapshot disables LoadModuleCommand.
    /// </summary>
    private bool CanLoadModule(PrismModuleStatus status)
    {
        return status != null && !status.IsLoaded;
    }

    /// <summary>
    /// Returns at once; LoadModule logs any failure instead of passing it to the caller.
    /// </summary>
    private void LoadModuleInBackground(PrismModuleStatus status)
    {
        Task.Run(() => LoadModule(status));
    }

    private void LoadModule(PrismModuleStatus status)
    {
        // The latch is held for the whole load, including the failure path, and the using releases
        // it when the method exits.
        using var latch = sharedResourceLatch.Latch();
            
        Log.Debug(() => $"Loading module: {status}, module");
        try
        {
            // This method does not update the cache itself; the resulting LoadModuleCompleted
            // event refreshes it.
            moduleManager.LoadModule(status.ModuleName);
            Log.Debug(() => $"Module {status} loaded, module = {status.Info}");
        }
        catch (Exception e)
        {
            // The error is logged and swallowed, so the task started for this load never faults.
            Log.Error($"Failed to load module {status}, module = {status.Info}", e);
        }
    }
}
