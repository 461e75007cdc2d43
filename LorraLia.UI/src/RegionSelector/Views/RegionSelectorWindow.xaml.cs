/*
 * Runs a transparent overlay in which the user picks a window region. On load it turns Escape,
 * lost focus and deactivation into one stream of clear commands, each closing the overlay with a
 * result that holds only a reason. It draws a highlight over the view model's current candidate,
 * and it closes with the first result the view model submits. Every close goes through a close
 * controller, which stores the result and closes only while the window is visible. Closing
 * disposes the shared container of subscriptions and the view model.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Controls;
using System.Windows.Interop;
using LorraLia.Shared.Services;
using LorraLia.UI.RegionSelector.ViewModels;
using PoeShared.Dialogs.ViewModels;
using PoeShared.Native;
using PoeShared.Prism;
using PoeShared.RegionSelector;
using PoeShared.Scaffolding;
using PoeShared.UI;
using ReactiveUI;
using log4net;

namespace LorraLia.UI.RegionSelector.Views;

public partial class RegionSelectorWindow : TransparentWindow, IDisposable
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(RegionSelectorWindow));

    /// <summary>
    /// All cancel paths feed this subject; each value is the reason text that OnClearCommand puts
    /// into the closing result.
    /// </summary>
    private readonly ISubject<string> clearCommands = new Subject<string>();
    
    private readonly IRegionSelectorViewModel viewModel;
    /// <summary>
    /// Owns the debug log on disposal, the view model and every subscription made in OnLoaded; it
    /// is disposed once, from the Closed handler.
    /// </summary>
    private readonly CompositeDisposable anchors = new CompositeDisposable();
    private RegionSelectorResult result;
    private readonly ICloseController<RegionSelectorResult> closeController;

    public RegionSelectorWindow(IFactory<IRegionSelectorViewModel, ICloseController<RegionSelectorResult>> viewModelFactory)
    {
        InitializeComponent();

        Disposable.Create(() => Log.Debug($"Disposing selectorWindow")).AddTo(anchors);
        // Disposing on Closed removes the event subscriptions and releases the view model after
        // the window is gone.
        Closed += (sender, args) =>
        {
            Dispose();
        };
        Loaded += OnLoaded;
        // The close controller must exist before the factory call below, because the view model
        // receives it and closes the window through it.
        closeController = new ParameterizedCloseController<Window, RegionSelectorResult>(this, OnCloseWindow);
        viewModel = viewModelFactory.Create(CloseController).AddTo(anchors);

        DataContext = viewModel;
    }

    public RegionSelectorResult Result
    {
        get => result;
        private set => result = value;
    }

    public ICloseController<RegionSelectorResult> CloseController => closeController;

    /// <summary>
    /// The smallest selection (width and height) that is matched to a window.
    /// </summary>
    public System.Drawing.Size MinSelection { get; set; }

    public void Dispose()
    {
        anchors?.Dispose();
    }
    
    /// <summary>
    /// A close request is acted on only while the window is shown and visible, for example not
    /// after it has already been hidden or closed. Otherwise it is just logged, and Result keeps
    /// its earlier value.
    /// </summary>
    private void OnCloseWindow(RegionSelectorResult result)
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        var windowState = new { IsVisible, Visibility, IsActive };
        if (windowState.IsVisible && windowState.Visibility == Visibility.Visible)
        {
            Log.Debug($"Closing window {hwnd.ToHexadecimal()} visiblity: {windowState}, result: {result}");
            Result = result;
            Close();
        }
        else
        {
            Log.Debug($"Ignoring Close process for handle #{hwnd.ToHexadecimal()}, visiblity: {windowState}");
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Log.Debug($"Region selector is loaded, min selection: {MinSelection}");
        viewModel.SelectionAdorner.Owner = this;
        // The add/remove delegates below attach the handler on subscribe and detach it when
        // anchors is disposed.
        Observable.FromEventPattern<KeyEventHandler, KeyEventArgs>(OnPreviewKeyDown, OffPreviewKeyDown)
            .Where(x => x.EventArgs.Key == Key.Escape)
            .Subscribe(_ => EscapePressed())
            .AddTo(anchors);
        // Losing focus or being deactivated cancels the selection the same way Escape does.
        Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(OnLostFocus, OffLostFocus)
            .Subscribe(_ => WhenClearComamndReceived())
            .AddTo(anchors);
        Observable.FromEventPattern<EventHandler, EventArgs>(OnDeactivated, OffDeactivated)
            .Subscribe(_ => WhenClearComamndReceived())
            .AddTo(anchors);
        clearCommands.Subscribe(OnClearCommand).AddTo(anchors);
        // Each change of the candidate redraws or hides the highlight rectangle.
        viewModel.WhenAnyValue(x => x.SelectionCandidate).Subscribe(WhenResultChanged).AddTo(anchors);
        // Take(1) lets only the first submitted selection close the window; the subscription
        // completes after it.
        viewModel.SelectWindow(MinSelection).Take(1).Subscribe(OnResultSubmited).AddTo(anchors);
        // Activating the window gives it keyboard input so Escape reaches PreviewKeyDown; a later
        // deactivation then counts as a cancel.
        Activate();
    }

    private void EscapePressed()
    {
        clearCommands.OnNext("Escape key is pressed");
    }

    private void OnPreviewKeyDown(KeyEventHandler handler) => PreviewKeyDown += handler;

    private void OffPreviewKeyDown(KeyEventHandler handler) => PreviewKeyDown -= handler;

    private void OnLostFocus(RoutedEventHandler handler) => LostFocus += handler;

    private void OffLostFocus(RoutedEventHandler handler) => LostFocus -= handler;

    private void OnDeactivated(EventHandler handler) => Deactivated += handler;

    private void OffDeactivated(EventHandler handler) => Deactivated -= handler;

    private void OnClearCommand(string reason) => CloseController.Close(new RegionSelectorResult{Reason = reason});
    
    private void WhenResultChanged(RegionSelectorResult selectorResult)
    {
        // A missing or invalid candidate hides the highlight instead of leaving a stale rectangle.
        if (selectorResult == null || !selectorResult.IsValid)
        {
            RegionCandidate.Visibility = Visibility.Collapsed;
            return;
        }

        RegionCandidate.Visibility = Visibility.Visible;
            
        // The window bounds are scaled first, then PointFromScreen turns their corner into this
        // window's coordinates for the canvas offsets. Width and height are taken from the scaled
        // rectangle as they are.
        var wpfWindowRect = selectorResult.Window.WindowBounds.ScaleToWpf();
        var dpiAdjustedLocation = PointFromScreen(wpfWindowRect.Location);
            
        Canvas.SetLeft(RegionCandidate, dpiAdjustedLocation.X);
        Canvas.SetTop(RegionCandidate, dpiAdjustedLocation.Y);
        RegionCandidate.Width = wpfWindowRect.Width;
        RegionCandidate.Height = wpfWindowRect.Height;
    }

    private void OnResultSubmited(RegionSelectorResult rectResult)
    {
        CloseController.Close(rectResult);
    }
    
    private void WhenClearComamndReceived() => clearCommands.OnNext("Clear command is received");
}
