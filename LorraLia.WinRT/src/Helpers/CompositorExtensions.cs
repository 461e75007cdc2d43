/*
 * Extension methods that reach a Compositor's native COM interop interfaces. One creates a
 * composition target for a window handle, and the other creates a surface backed by a DXGI swap
 * chain. Each one casts the compositor with As and calls the native method to get a raw pointer.
 * It then wraps that pointer in a WinRT projection and releases the raw reference, so that only
 * the wrapper keeps the object alive.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SharpDX.DXGI;
using Windows.UI.Composition;
using Windows.UI.Composition.Desktop;
using WinRT;
using Compositor = Windows.UI.Composition.Compositor;

namespace LorraLia.WinRT.Helpers;

[SupportedOSPlatform("Windows10.0.19041.0")]
internal static class CompositorExtensions
{
    public static CompositionTarget CreateDesktopWindowTarget(this Compositor compositor, nint window, bool isTopmost)
    {
        var interop = compositor.As<ICompositorDesktopInterop>();
            
        interop.CreateDesktopWindowTarget(window, isTopmost, out var unmanagedTarget);
            
        var target = DesktopWindowTarget.FromAbi(unmanagedTarget);
           
        // The wrapper is built before this Release, and the two steps cannot be swapped: releasing
        // first could drop the last reference and free the native target before it is wrapped.
        Marshal.Release(unmanagedTarget);

        return target;
    }
      
    public static ICompositionSurface CreateSurfaceFromSwapChain(this Compositor compositor, SwapChain1 swapChain)
    {
        var raw = compositor.As<ICompositorSurfaceInterop>();
        raw.CreateSurfaceFromSwapChain(swapChain.NativePointer, out var unmanagedTarget);
            
        var target = MarshalInterface<ICompositionSurface>.FromAbi(unmanagedTarget);
            
        Marshal.Release(unmanagedTarget);
        
        return target;
    }

    // https://learn.microsoft.com/en-us/windows/win32/api/windows.ui.composition.interop/nn-windows-ui-composition-interop-icompositordesktopinterop
    [ComImport]
    [Guid("29E691FA-4567-4DCA-B319-D0F207EB6807")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICompositorDesktopInterop
    {
        void CreateDesktopWindowTarget(nint hwndTarget, bool isTopmost, out nint desktopWindowTarget);
    }
        
    [ComImport]
    [Guid("25297D5C-3AD4-4C9C-B5CF-E36A38512330")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICompositorSurfaceInterop
    {
        /// <summary>
        /// These three methods mirror the native vtable in order, and CreateSurfaceFromSwapChain is
        /// reached through the second slot. Removing or reordering the other two would make the
        /// call land on a different native method.
        /// </summary>
        void CreateSurfaceFromDevice(nint device, out nint surface);
        void CreateSurfaceFromSwapChain(nint swapChain, out nint surface);
        void CreateSurfaceFromHandle(nint handle, out nint surface);
    }
}
