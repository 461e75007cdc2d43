/*
 * Holds three main-window settings as editable properties: Load copies them in from a given
 * config, the setters change them through RaiseAndSetIfChanged, and Save merges the current values
 * into a deep copy of the provider's actual config. Load and Save read from different sources, so
 * every other field of Save's result comes from configProvider.ActualConfig, not from the config
 * passed to Load.
 */
using System.Reactive.Disposables;
using System.Threading.Tasks;
using DynamicData;
using Force.DeepCloner;
using PoeShared.Localization;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using LorraLia.UI.Prism.Modularity;
using PropertyBinder;

namespace LorraLia.UI.MainWindow.ViewModels;

internal sealed class LorraLiaWindowSettingsViewModel : DisposableReactiveObject, ISettingsViewModel<LorraLiaMainWindowConfig>
{
    private static readonly IFluentLog Log = typeof(LorraLiaWindowSettingsViewModel).PrepareLogger();

    private readonly IConfigProvider<LorraLiaMainWindowConfig> configProvider;
    private bool startMinimized;
    private bool minimizeToTray;
    private bool pauseAurasWhenWindowIsActive;
    /// <summary>
    /// Set once from the localized Strings.LorraLia value and exposed unchanged through ModuleName.
    /// </summary>
    private readonly string moduleName = Strings.LorraLia;

    public LorraLiaWindowSettingsViewModel(IConfigProvider<LorraLiaMainWindowConfig> configProvider)
    {
        this.configProvider = configProvider;
    }

    public bool StartMinimized
    {
        get => startMinimized;
        set => RaiseAndSetIfChanged(ref startMinimized, value);
    }

    public bool MinimizeToTray
    {
        get => minimizeToTray;
        set => RaiseAndSetIfChanged(ref minimizeToTray, value);
    }

    public bool PauseAurasWhenWindowIsActive
    {
        get => pauseAurasWhenWindowIsActive;
        set => RaiseAndSetIfChanged(ref pauseAurasWhenWindowIsActive, value);
    }

    public string ModuleName => moduleName;

    /// <summary>
    /// Assigns the backing fields directly instead of using the property setters, so
    /// RaiseAndSetIfChanged is not called for these values. It finishes synchronously and returns
    /// an already-completed task.
    /// </summary>
    public Task Load(LorraLiaMainWindowConfig config)
    {
        startMinimized = config.StartMinimized;
        minimizeToTray = config.MinimizeToTray;
        pauseAurasWhenWindowIsActive = config.PauseAurasWhenWindowIsActive;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only builds and returns the updated config. Nothing is written back to configProvider here.
    /// </summary>
    public LorraLiaMainWindowConfig Save()
    {
        // Works on a deep copy, so ActualConfig itself is never modified here, and every setting
        // not assigned below keeps its current value.
        var newConfig = configProvider.ActualConfig.DeepClone();
        newConfig.StartMinimized = StartMinimized;
        newConfig.MinimizeToTray = MinimizeToTray;
        newConfig.PauseAurasWhenWindowIsActive = PauseAurasWhenWindowIsActive;

        return newConfig;
    }
}
