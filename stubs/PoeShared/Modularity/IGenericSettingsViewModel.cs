// Stand-in for the maker's PoeShared library (not served by any registry): the settings window that
// hosts the settings pages (ISettingsViewModel) of the program and its modules. Modules register
// their pages as named ISettingsViewModel registrations; opening the window loads each page from
// the config provider of its config type, saving hands each page's config back to that provider,
// cancel closes the window without saving.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using Unity;

namespace PoeShared.Modularity;

public interface IGenericSettingsViewModel : IDisposableReactiveObject
{
    bool IsOpen { get; set; }

    IReadOnlyList<ISettingsViewModel> ModulesSettings { get; }

    CommandWrapper OpenCommand { get; }

    CommandWrapper SaveConfigCommand { get; }

    CommandWrapper CancelCommand { get; }
}

public sealed class GenericSettingsViewModel : DisposableReactiveObject, IGenericSettingsViewModel
{
    private readonly IUnityContainer container;
    private bool isOpen;
    private IReadOnlyList<ISettingsViewModel> modulesSettings = Array.Empty<ISettingsViewModel>();

    public GenericSettingsViewModel(IUnityContainer container)
    {
        this.container = container;
        OpenCommand = CommandWrapper.Create(Open).AddTo(Anchors);
        SaveConfigCommand = CommandWrapper.Create(Save).AddTo(Anchors);
        CancelCommand = CommandWrapper.Create(() => IsOpen = false).AddTo(Anchors);
    }

    public bool IsOpen
    {
        get => isOpen;
        set => RaiseAndSetIfChanged(ref isOpen, value);
    }

    public IReadOnlyList<ISettingsViewModel> ModulesSettings
    {
        get => modulesSettings;
        private set => RaiseAndSetIfChanged(ref modulesSettings, value);
    }

    public CommandWrapper OpenCommand { get; }

    public CommandWrapper SaveConfigCommand { get; }

    public CommandWrapper CancelCommand { get; }

    private async Task Open()
    {
        // The pages are read on each open, so those of modules loaded after the window are shown too.
        var pages = container.ResolveAll<ISettingsViewModel>().ToArray();
        foreach (var page in pages)
        {
            await (Task) ForConfigOf(page, nameof(LoadPage));
        }

        ModulesSettings = pages;
        IsOpen = true;
    }

    private void Save()
    {
        foreach (var page in ModulesSettings)
        {
            ForConfigOf(page, nameof(SavePage));
        }

        IsOpen = false;
    }

    private Task LoadPage<TConfig>(ISettingsViewModel<TConfig> page) where TConfig : IPoeEyeConfig
    {
        return page.Load(container.Resolve<IConfigProvider<TConfig>>().ActualConfig);
    }

    private void SavePage<TConfig>(ISettingsViewModel<TConfig> page) where TConfig : IPoeEyeConfig
    {
        container.Resolve<IConfigProvider<TConfig>>().Save(page.Save());
    }

    private object ForConfigOf(ISettingsViewModel page, string methodName)
    {
        var configType = page.GetType().GetInterfaces()
            .Single(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(ISettingsViewModel<>))
            .GetGenericArguments()[0];
        return GetType().GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Instance)!
            .MakeGenericMethod(configType)
            .Invoke(this, new object[] { page });
    }
}
