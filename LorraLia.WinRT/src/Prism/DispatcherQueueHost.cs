/*
 * Creates WinRT dispatcher queue controllers on two threads and exposes them together with support
 * flags. The constructor checks the Windows build and graphics capture support. Only on a
 * supported build does it schedule one controller on the UI scheduler and one on the background
 * scheduler. Both controllers are set later, when the schedulers run that work, so the properties
 * are null until then. The scheduled items go into Anchors, so disposing the host cancels any that
 * are still pending.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Runtime.Versioning;
using System.Windows;
using DynamicData;
using LorraLia.WinRT.Helpers;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Native;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using Windows.Graphics.Capture;
using Windows.Media.Capture;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI.Composition;
using Windows.UI.WindowManagement;

namespace LorraLia.WinRT.Prism;


/// <summary>
/// Requires Windows 10 build 16299 or later; on an older system IsSupported is false and no queue
/// is made.
/// </summary>
[SupportedOSPlatform("Windows10.0.16299.0")]
internal sealed class DispatcherQueueHost : DisposableReactiveObject, IWinRtBridge
{
    private static readonly IFluentLog Log = typeof(DispatcherQueueHost).PrepareLogger();
    private DispatcherQueueController backgroundController;
    private readonly bool supportsGraphicsCapture;
    private DispatcherQueueController coreController;
    private readonly bool isSupported;

    public DispatcherQueueController BackgroundController
    {
        get => backgroundController;
        private set => backgroundController = value;
    }

    public bool SupportsGraphicsCapture => supportsGraphicsCapture;
    
    public DispatcherQueueController CoreController
    {
        get => coreController;
        private set => coreController = value;
    }

    public bool IsSupported => isSupported;

    public DispatcherQueueHost(
        [Unity.Dependency("UiScheduler")] IScheduler uiScheduler,
        [Unity.Dependency("BackgroundScheduler")] IScheduler bgScheduler)
    {
        isSupported = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 16299);
        // The && short-circuits, so GraphicsCaptureSession.IsSupported is only queried on builds
        // that passed the version check above.
        supportsGraphicsCapture = isSupported && GraphicsCaptureSession.IsSupported();
        if (!isSupported)
        {
            // Returning here leaves both controllers null and schedules nothing.
            return;
        }

        uiScheduler.Schedule(() => FindActiveCompositor()).AddTo(Anchors);
        // Uses the overload with an absolute due time of now. That overload needs a (scheduler,
        // dueTime) function, which the overload below adapts to the parameterless initializer.
        bgScheduler.Schedule(DateTimeOffset.Now, InitializeBackgroundController).AddTo(Anchors);
    }

    private IDisposable FindActiveCompositor()
    {
        Log.Debug(() => $"Initializing core WinRT Compositor on UI thread");
        // This runs inside the UI scheduler's action, so the controller is made on that
        // scheduler's thread.
        CoreController = CoreMessagingHelper.CreateDispatcherQueueControllerForCurrentThread();
            
        return Disposable.Empty;
    }

    private IDisposable InitializeBackgroundController()
    {
        Log.Debug(() => $"Initializing WinRT DispatchharpDX on background thread");
        BackgroundController = CoreMessagingHelper.CreateDispatcherQueueControllerForCurrentThread();
        return Disposable.Empty;
    }

    private IDisposable InitializeBackgroundController(IScheduler scheduler, DateTimeOffset dueTime)
    {
        return InitializeBackgroundController();
    }
}
