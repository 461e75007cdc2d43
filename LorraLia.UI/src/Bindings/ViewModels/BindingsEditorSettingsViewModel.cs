/*
 * Settings view model for the bindings editor. Load stores the given config, whose ShowBindings
 * value flows into the editable ShowBindings property. Save returns a copy of the loaded config
 * with the current ShowBindings written into it.
 */
using System.Threading.Tasks;
using LorraLia.UI.Bindings.Models;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using PropertyBinder;

namespace LorraLia.UI.Bindings.ViewModels;

internal sealed class BindingsEditorSettingsViewModel : DisposableReactiveObject,
    ISettingsViewModel,
    ISettingsViewModel<BindingsEditorConfig>
{
    private static readonly Binder<BindingsEditorSettingsViewModel> Binder = new();
    private readonly string moduleName = nameof(BindingsEditorSettingsViewModel);
    private bool showBindings;
    private BindingsEditorConfig loadedConfig;

    public string ModuleName => moduleName;

    static BindingsEditorSettingsViewModel()
    {
        // This rule is reapplied when LoadedConfig changes, so loading a config replaces the
        // ShowBindings value on display.
        Binder.Bind(x => x.LoadedConfig.ShowBindings).To(x => x.ShowBindings);
    }
		
    public BindingsEditorSettingsViewModel()
    {
        // A default config is set before Attach, so the binding has a config to read from the
        // start.
        LoadedConfig = new BindingsEditorConfig();
        Binder.Attach(this).AddTo(Anchors);
    }

    public bool ShowBindings
    {
        get => showBindings;
        set => this.RaiseAndSetIfChanged(ref showBindings, value);
    }

    public BindingsEditorConfig LoadedConfig
    {
        get => loadedConfig;
        set => this.RaiseAndSetIfChanged(ref loadedConfig, value);
    }

    public Task Load(BindingsEditorConfig model)
    {
        LoadedConfig = model;
        return Task.CompletedTask;
    }

    public BindingsEditorConfig Save()
    {
        // The with expression builds a copy of the record and leaves LoadedConfig unchanged.
        return LoadedConfig with {ShowBindings = ShowBindings};
    }
}
