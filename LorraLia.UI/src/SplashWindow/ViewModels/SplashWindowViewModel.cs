/*
 * Holds the splash screen's bindable state, seeded so the splash matches how the main window last
 * looked: its title, its saved bounds and state from config, and a captured image. Width,
 * IsVisible, WindowState and WindowImage raise a change notice only when the value differs.
 * Height, Left and Top have no setters. SetApplicationWindow changes their fields directly and
 * then raises their notices itself. That call copies a live window's place, size and state, so the
 * splash lines up with the window it stands in for.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using LorraLia.UI.MainWindow.Services;
using LorraLia.UI.MainWindow.ViewModels;
using LorraLia.UI.Prism.Modularity;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;

namespace LorraLia.UI.SplashWindow.ViewModels;

internal sealed class SplashWindowViewModel : DisposableReactiveObject
{
    private static readonly IFluentLog Log = typeof(SplashWindowViewModel).PrepareLogger();
    private readonly ReadOnlyObservableCollection<string> logMessages;
    private readonly IWindowSnapshotProvider windowSnapshotProvider;
    private readonly IConfigProvider<LorraLiaMainWindowConfig> configProvider;
    private string status;
    private ImageSource windowImage;
    private readonly string appTitle;
    private double width;
    private double height;
    private double left;
    private double top;
    private bool isVisible;
    private WindowState windowState;
    private readonly Size minSize;

    /// <summary>
    /// The splash takes the main window's title, its last saved place, size and state, and its last
    /// picture. The picture provider is taken by its class: the splash is made before MainModule
    /// registers it.
    /// </summary>
    public SplashWindowViewModel(IConfigProvider<LorraLiaMainWindowConfig> configProvider, IAppArguments appArguments, MainWindowImageProvider windowSnapshotProvider)
    {
        this.configProvider = configProvider;
        this.windowSnapshotProvider = windowSnapshotProvider;
        appTitle = appArguments.IsDebugMode ? "LorraLia [debug]" : "LorraLia";
        // The snapshot is captured once, here, and converted by the main window's own image
        // helper.
        windowImage = MainWindowViewModel.ToImageSource(windowSnapshotProvider.CaptureSnapshot());
        // Config is read once. The bounds and state are copied into fields, and nothing here
        // follows later config changes.
        var config = configProvider.ActualConfig;
        width = config.MainWindowBounds.Width;
        height = config.MainWindowBounds.Height;
        left = config.MainWindowBounds.Left;
        top = config.MainWindowBounds.Top;
        windowState = config.WindowState;
    }

    public string Status
    {
        get => status;
    }

    public ImageSource WindowImage
    {
        get => windowImage;
        set
        {
            // The static Equals tolerates null on either side. Setting the same image again raises
            // no notice.
            if (Equals(windowImage, value))
            {
                return;
            }
            windowImage = value;
            RaisePropertyChanged(nameof(WindowImage));
        }
    }

    public ReadOnlyObservableCollection<string> LogMessages => logMessages;

    public string AppTitle => appTitle;

    public double Width
    {
        get => width;
        set
        {
            // An exact compare: setting 800 when the width is already 800 raises nothing.
            if (width == value)
            {
                return;
            }
            width = value;
            RaisePropertyChanged(nameof(Width));
        }
    }

    public double Height => height;

    public double Left => left;

    public double Top => top;

    public bool IsVisible
    {
        get => isVisible;
        set
        {
            if (isVisible == value)
            {
                return;
            }
            isVisible = value;
            RaisePropertyChanged(nameof(IsVisible));
        }
    }

    public WindowState WindowState
    {
        get => windowState;
        set
        {
            if (windowState == value)
            {
                return;
            }
            windowState = value;
            RaisePropertyChanged(nameof(WindowState));
        }
    }

    public Size MinSize => minSize;

    /// <summary>
    /// The splash takes the place, size and state of the window it stands in for.
    /// </summary>
    public void SetApplicationWindow(Window window)
    {
        Width = window.Width;
        // Height, Left and Top are written straight to their fields because they have no setters.
        // Their notices are raised below, after all values are assigned, so bindings see the whole
        // new bounds together. Width and WindowState go through their setters and notify at once.
        height = window.Height;
        left = window.Left;
        top = window.Top;
        WindowState = window.WindowState;
        RaisePropertyChanged(nameof(Height));
        RaisePropertyChanged(nameof(Left));
        RaisePropertyChanged(nameof(Top));
    }
}
