using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.System;
using WinRT;

namespace LorraLia.WinRT.Helpers;

/// <summary>
/// Creates a WinRT dispatcher queue bound to the calling thread (CoreMessaging's
/// CreateDispatcherQueueController).
/// </summary>
[SupportedOSPlatform("Windows10.0.16299.0")]
internal static class CoreMessagingHelper
{
    private const int DQTYPE_THREAD_CURRENT = 2;
    private const int DQTAT_COM_STA = 2;

    public static DispatcherQueueController CreateDispatcherQueueControllerForCurrentThread()
    {
        var options = new DispatcherQueueOptions
        {
            dwSize = Marshal.SizeOf<DispatcherQueueOptions>(),
            threadType = DQTYPE_THREAD_CURRENT,
            apartmentType = DQTAT_COM_STA
        };
        Marshal.ThrowExceptionForHR(CreateDispatcherQueueController(options, out var controller));
        try
        {
            return DispatcherQueueController.FromAbi(controller);
        }
        finally
        {
            Marshal.Release(controller);
        }
    }

    [DllImport("CoreMessaging.dll")]
    private static extern int CreateDispatcherQueueController(DispatcherQueueOptions options, out nint dispatcherQueueController);

    [StructLayout(LayoutKind.Sequential)]
    private struct DispatcherQueueOptions
    {
        public int dwSize;
        public int threadType;
        public int apartmentType;
    }
}
