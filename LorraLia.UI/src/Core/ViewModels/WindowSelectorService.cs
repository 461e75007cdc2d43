/*
 * Holds the state for choosing a window: the typed title, the active window, the target match
 * parameters, a visibility flag and a filter predicate. Each setter raises a change notification.
 * Handle lookup, foreground lookup and blacklist changes are passed straight to the injected
 * window list provider. The UI binds to read-only filtered window collections and to three
 * commands for setting the title and editing the blacklist.
 */
using System;
using System.Collections.ObjectModel;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Shared.Services;
using PoeShared.Logging;
using PoeShared.Native;
using PoeShared.Scaffolding;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PropertyBinder;
using ReactiveUI;

namespace LorraLia.UI.Core.ViewModels
{
    internal sealed class WindowSelectorService : DisposableReactiveObject, IWindowSelectorService
    {
        private static readonly IFluentLog Log = typeof(WindowSelectorService).PrepareLogger();
        /// <summary>
        /// Accepts every window, so nothing is filtered out.
        /// </summary>
        private static readonly Func<IWindowHandle, bool> DefaultFilter = x => true;
        
        private readonly ObservableAsPropertyHelper<bool> enableOverlaySelectorHelper;
        private readonly IWindowListProvider windowListProvider;
        
        /// <summary>
        /// Window handles keyed by their native handle, so each IntPtr maps to at most one entry.
        /// </summary>
        private readonly ISourceCache<IWindowHandle, IntPtr> windowList;
        private IWindowHandle activeWindow;
        private IWindowHandle[] matchingWindowList;
        private bool onlyVisible;
        private WindowMatchParams targetWindow;
        private Predicate<IWindowHandle> windowFilter;
        private string windowTitle;

        private readonly ReadOnlyObservableCollection<IWindowHandle> windowListFiltered;
        private readonly ReadOnlyObservableCollection<IWindowHandle> blacklistedWindowsFiltered;

        private readonly ICommand setWindowTitleCommand;
        private readonly ICommand removeWindowFromBlackistCommand;
        private readonly ICommand addWindowToBlackistCommand;

        public string WindowTitle
        {
            get => windowTitle;
            // RaiseAndSetIfChanged stores the value and notifies bindings only when it differs
            // from the current one.
            set => RaiseAndSetIfChanged(ref windowTitle, value);
        }
        public ReadOnlyObservableCollection<IWindowHandle> WindowList => windowListFiltered;
        public ReadOnlyObservableCollection<IWindowHandle> BlacklistedWindows => blacklistedWindowsFiltered;

        public ICommand SetWindowTitleCommand => setWindowTitleCommand;
        public ICommand RemoveWindowFromBlacklistCommand => removeWindowFromBlackistCommand;
        public ICommand AddWindowToBlacklistCommand => addWindowToBlackistCommand;
        /// <summary>
        /// Reads the helper's cached value, which is the latest value its source observable pushed.
        /// </summary>
        public bool EnableOverlaySelector => enableOverlaySelectorHelper.Value;

        public IWindowHandle ActiveWindow
        {
            get => activeWindow;
            set => RaiseAndSetIfChanged(ref activeWindow, value);
        }

        public IWindowHandle[] MatchingWindowList { get => matchingWindowList;
            // Only this class can replace the matching list; outside code can only observe it.
            private set => RaiseAndSetIfChanged(ref matchingWindowList, value);
        }

        public IWindowHandle ResolveByHandle(IntPtr handle)
        {
            return windowListProvider.ResolveByHandle(handle);
        }

        public WindowMatchParams TargetWindow
        {
            get => targetWindow;
            set => RaiseAndSetIfChanged(ref targetWindow, value);
        }

        public bool OnlyVisible
        {
            get => onlyVisible;
            set => RaiseAndSetIfChanged(ref onlyVisible, value);
        }

        public Predicate<IWindowHandle> WindowFilter
        {
            get => windowFilter;
            set => RaiseAndSetIfChanged(ref windowFilter, value);
        }

        public IWindowHandle GetForegroundWindow()
        {
            return windowListProvider.GetForegroundWindow();
        }

        /// <summary>
        /// A null selection is ignored, so the command does nothing when no window is chosen.
        /// </summary>
        private void AddToBlacklist(IWindowHandle window)
        {
            if (window == null)
            {
                return;
            }
            windowListProvider.AddToBlacklist(window);
        }

        private void RemoveFromBlacklist(IWindowHandle window)
        {
            if (window == null)
            {
                return;
            }
            windowListProvider.RemoveFromBlacklist(window);
        }

        private void SetWindowTitle(IWindowHandle window)
        {
            // Only the left-hand keys count, and Left Ctrl wins when both are held. For a window
            // whose process is "notepad", holding Left Ctrl sets WindowTitle to "notepad".
            if (Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                WindowTitle = window.ProcessName;
            }
            else if (Keyboard.IsKeyDown(Key.LeftAlt))     
            {
                // Holding Left Alt uses the window's native handle, formatted by ToHexadecimal, as
                // the title.
                WindowTitle = window.Handle.ToHexadecimal();
            }
            else
            {
                WindowTitle = window.Title;
            }
        }
    }
}
