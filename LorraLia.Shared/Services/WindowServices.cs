using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DynamicData;
using PoeShared.Native;

namespace LorraLia.Shared.Services;

/// <summary>
/// Finds the windows a window match names.
/// </summary>
public interface IWindowMatcher
{
    bool IsMatch(IWindowHandle windowHandle, WindowMatchParams windowMatchParams);

    IWindowHandle[] FindMatches(IEnumerable<IWindowHandle> candidates, WindowMatchParams windowMatchParams);
}

/// <summary>
/// The live list of desktop windows, with the windows the user blacklisted.
/// </summary>
public interface IWindowListProvider
{
    ReadOnlyObservableCollection<IWindowHandle> UserWindows { get; }

    ReadOnlyObservableCollection<IWindowHandle> UserBlacklistedWindows { get; }

    IObservableCache<IWindowHandle, IntPtr> IgnoredWindows { get; }

    IWindowHandle ResolveByHandle(IntPtr handle);

    IWindowHandle GetForegroundWindow();

    void AddToUserBlacklist(IWindowHandle window);

    void RemoveFromUserBlacklist(IWindowHandle window);
}

/// <summary>
/// Picks the target window of an aura part, from the window list and a window match.
/// </summary>
public interface IWindowSelector : IWindowSelectorService
{
}

/// <summary>
/// A window matcher built from other matchers.
/// </summary>
public interface IComplexWindowHandleMatcher
{
    IWindowHandleMatcher Matcher { get; }
}

/// <summary>
/// A window matcher given as a predicate.
/// </summary>
public sealed class LambdaWindowHandleMatcher : IWindowHandleMatcher
{
    private readonly Func<IWindowHandle, bool> isMatch;

    public LambdaWindowHandleMatcher(Func<IWindowHandle, bool> isMatch)
    {
        this.isMatch = isMatch;
    }

    public bool IsMatch(IWindowHandle window) => isMatch(window);
}
