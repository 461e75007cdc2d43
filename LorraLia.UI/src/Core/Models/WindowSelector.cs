/*
 * Keeps a filtered, handle-keyed cache of the user windows reported by the window list provider,
 * binds it to a list for display, and picks which windows match the current target. The title text
 * and the match parameters feed each other: a new TargetWindow sets WindowTitle from its title,
 * and each new WindowTitle is wrapped into new match parameters. Each change to the cache or the
 * target reruns the matcher, which publishes MatchingWindowList and may move ActiveWindow.
 * Commands edit the provider's user blacklist or fill the title from a window.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Input;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Shared.Services;
using PoeShared.Logging;
using PoeShared.Native;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using ReactiveUI;

namespace LorraLia.UI.Core.Models;

internal sealed class WindowSelector : DisposableReactiveObject, IWindowSelector
{
    private static readonly IFluentLog Log = typeof(WindowSelector).PrepareLogger();
    /// <summary>
    /// Pass-through predicate used whenever a filter is switched off, so the cache pipeline always
    /// has some filter to apply.
    /// </summary>
    private static readonly Func<IWindowHandle, bool> AllowAllWindowsFilter = _ => true;

    private readonly ObservableAsPropertyHelper<bool> enableOverlaySelector;
    private readonly IWindowListProvider manager;
    private readonly IObservableCache<IWindowHandle, nint> windowCache;

    public WindowSelector(
        IWindowMatcher windowMatcher,
        IWindowListProvider windowListProvider)
    {
        manager = windowListProvider;

        // A null WindowFilter means every window is accepted; a set one is wrapped so it can't
        // throw.
        var windowFilter = this.WhenAnyValue(x => x.WindowFilter).
                                Select(x => x != null ? WithWindowSafety(y => x(y)) : AllowAllWindowsFilter);

        var visibilityFilter = this.WhenAnyValue(x => x.OnlyVisible).
                                    Select(x => x ? WithWindowSafety(y => y.IsVisibleAndValid()) : AllowAllWindowsFilter);

        // Windows are keyed by Handle; because both filters are observables, DynamicData reapplies
        // them to every cached window each time WindowFilter or OnlyVisible changes.
        windowCache = windowListProvider.
                      UserWindows.
                      ToObservableChangeSet(x => x.Handle).
                      Filter(windowFilter).
                      Filter(visibilityFilter).
                      AsObservableCache().
                      AddTo(Anchors);

        // Bind fills windowList from the cache, giving the UI a read-only collection that follows
        // it.
        windowCache.Connect().
                    Bind(out var windowList).
                    Subscribe().
                    AddTo(Anchors);
        WindowList = windowList;

        // If the title goes from a non-empty value to null, the previous value is written back, so
        // a null title never stays set.
        this.WhenAnyValue(x => x.WindowTitle).
             WithPrevious((prev, curr) => new { prev, curr }).
             Where(x => !string.IsNullOrEmpty(x.prev) && x.curr == null).
             Subscribe(x => WindowTitle = x.prev).
             AddTo(Anchors);

        AddWindowToBlacklistCommand = CommandWrapper.Create<IWindowHandle>(e =>
        {
            // A null handle is ignored, so the command is a no-op without a selected window.
            if (e == null)
            {
                return;
            }

            windowListProvider.AddToUserBlacklist(e);
        });

        RemoveWindowFromBlacklistCommand = CommandWrapper.Create<IWindowHandle>(x =>
        {
            if (x == null)
            {
                return;
            }

            windowListProvider.RemoveFromUserBlacklist(x);
        });

        SetWindowTitleCommand = CommandWrapper.Create<IWindowHandle>(x =>
        {
            // Left Shift is checked first, so with both keys held the process name wins over the
            // hexadecimal handle.
            if (Keyboard.IsKeyDown(Key.LeftShift))
            {
                WindowTitle = x.ProcessName;
                return;
            }

            if (Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                WindowTitle = x.Handle.ToHexadecimal();
                return;
            }

            WindowTitle = x.Title;
        });

        BlacklistedWindows = windowListProvider.UserBlacklistedWindows;

        // The cache's change set only triggers the search; the matcher always gets the full
        // current Items. ActiveWindow is kept while it is still among the matches, otherwise it
        // moves to the first match, or null when there is none: with matches [A, B], active B
        // stays, active C becomes A. A throwing matcher gives an empty list, which clears
        // ActiveWindow.
        windowCache.Connect().
                    CombineLatest(this.WhenAnyValue(x => x.TargetWindow),
                        (_, targetWindow) => new
                        {
                            Items = windowCache.Items,
                            targetWindow
                        }).
                    Select(x =>
                    {
                        try
                        {
                            return windowMatcher.FindMatches(x.Items, x.targetWindow);
                        }
                        catch (Exception ex)
                        {
                            Log.Warn($"Failed to search window by search pattern {x.targetWindow}", ex);
                            return Array.Empty<IWindowHandle>();
                        }
                    }).
                    Do(x => MatchingWindowList = x).
                    Where(x => !x.Contains(ActiveWindow)).
                    Select(x => x.FirstOrDefault()).
                    Where(x => !Equals(ActiveWindow, x)).
                    Subscribe(x =>
                    {
                        Log.Debug($"New target window: {TargetWindow}, active window: {ActiveWindow?.ToString() ?? "<none>"} -> {x?.ToString() ?? "<none>"}");
                        ActiveWindow = x;
                    }).
                    AddTo(Anchors);

        // The overlay selector is enabled only when more than one window matches, e.g. two matches
        // give true, one gives false.
        enableOverlaySelector = this.WhenAnyProperty(x => x.MatchingWindowList).
                                     Select(_ => MatchingWindowList.Length > 1).
                                     ToProperty(this, x => x.EnableOverlaySelector).
                                     AddTo(Anchors);

        this.WhenAnyValue(x => x.TargetWindow).
             Subscribe(x => WindowTitle = x.Title ?? string.Empty).
             AddTo(Anchors);

        this.WhenAnyValue(x => x.WindowTitle).
             Select(x => new WindowMatchParams(x)).
             Subscribe(x => TargetWindow = x).
             AddTo(Anchors);
    }

    public string WindowTitle { get; set; }

    public ReadOnlyObservableCollection<IWindowHandle> WindowList { get; }

    public ReadOnlyObservableCollection<IWindowHandle> BlacklistedWindows { get; }

    public ICommand SetWindowTitleCommand { get; }

    public ICommand RemoveWindowFromBlacklistCommand { get; }

    public ICommand AddWindowToBlacklistCommand { get; }

    public bool EnableOverlaySelector => enableOverlaySelector.Value;

    public IWindowHandle ActiveWindow { get; private set; }

    public IWindowHandle[] MatchingWindowList { get; private set; }

    public WindowMatchParams TargetWindow { get; set; }

    public bool OnlyVisible { get; set; }

    /// <summary>
    /// A handle counts as ignored when the provider's IgnoredWindows cache holds an entry for it.
    /// </summary>
    public bool IsIgnored(nint handle) => manager.IgnoredWindows.Lookup(handle).HasValue;

    public Predicate<IWindowHandle> WindowFilter { get; set; }

    public IWindowHandle ResolveByHandle(nint handle)
    {
        return manager.ResolveByHandle(handle);
    }

    public IWindowHandle GetForegroundWindow()
    {
        return manager.GetForegroundWindow();
    }

    /// <summary>
    /// Any exception thrown by the inner predicate is logged and the window is treated as excluded
    /// rather than ending the filter pipeline.
    /// </summary>
    private static Func<IWindowHandle, bool> WithWindowSafety(Func<IWindowHandle, bool> inner)
    {
        return x =>
        {
            try
            {
                return inner(x);
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to check window {x}", e);
                return false;
            }
        };
    }
}
