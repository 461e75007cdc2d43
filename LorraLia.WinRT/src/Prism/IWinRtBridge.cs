using Windows.System;

namespace LorraLia.WinRT.Prism;

/// <summary>
/// The dispatcher queues that Windows capture and composition need: one on the UI thread, one on
/// a background thread.
/// </summary>
public interface IWinRtBridge
{
    bool IsSupported { get; }

    bool SupportsGraphicsCapture { get; }

    DispatcherQueueController CoreController { get; }

    DispatcherQueueController BackgroundController { get; }
}
