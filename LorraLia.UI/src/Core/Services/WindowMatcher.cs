/*
 * Matches windows against title patterns and caches each parsed pattern string. FindMatches splits
 * a comma-separated pattern into tokens and hands each plain token to FindMatchesInner. That
 * method filters and sorts the windows and can pick one of them by a 1-based index. The "!" and
 * "|" tokens decide which windows the next token searches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DynamicData.Binding;
using LorraLia.Shared.Services;
using PoeShared;
using PoeShared.Native;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Core.Services;

internal sealed partial class WindowMatcher : IWindowMatcher
{
    /// <summary>
    /// Holds parsed patterns keyed by their text; GetOrAdd adds entries and this class never
    /// removes them.
    /// </summary>
    private readonly ConcurrentDictionary<string, WindowMatchParams> windowMatchParamsCache = new();
    
    /// <summary>
    /// Puts the oldest windows first; the later keys break ties.
    /// </summary>
    private static readonly IComparer<IWindowHandle> SortByTitle = new SortExpressionComparer<IWindowHandle>()
        .ThenByAscending(window => (IComparable) window.CreatedAt)
        .ThenByAscending(window => (IComparable) window.Title.Length)
        .ThenByAscending(window => window.Title)
        .ThenByAscending(window => (IComparable) window.ProcessId);

    public bool IsMatch(IWindowHandle window, WindowMatchParams windowMatchParams)
    {
        Guard.ArgumentNotNull(window, nameof(window));

        // Only the Title string is used, parsed as one pattern with no comma splitting.
        return IsMatchInner(window, GetOrParseMatchParams(windowMatchParams.Title));
    }
    
    public IWindowHandle[] FindMatches(IEnumerable<IWindowHandle> allWindows, WindowMatchParams windowMatchParams)
    {
        var windowTitlesTokens = Regex.Split(windowMatchParams.Title ?? string.Empty, @"\,");
        var result = Array.Empty<IWindowHandle>();
        IEnumerable<IWindowHandle> filteredWindows = allWindows;
        for (var i = 0; i < windowTitlesTokens.Length; i++)
        {
            var windowTitleToken = windowTitlesTokens[i];
            // "!" makes the following tokens search only the current result. For example, "a,!,b"
            // finds the windows matching b among those matching a.
            if (windowTitleToken == "!")
            {
                filteredWindows = result;
                continue;
            }

            if (windowTitleToken == "|")
            {
                // "|" acts as a fallback: with "a,|,b", b is tried against all windows only when a
                // matched nothing.
                if (result.Length != 0)
                {
                    break;
                }

                filteredWindows = allWindows;
                continue;
            }

            result = FindMatchesInner(filteredWindows, GetOrParseMatchParams(windowTitleToken));
        }
        
        return result;
    }

    private WindowMatchParams GetOrParseMatchParams(string windowMatchPattern)
    {
        // Empty patterns map to default params and are not cached.
        return string.IsNullOrEmpty(windowMatchPattern) 
            ? default
            : windowMatchParamsCache.GetOrAdd(windowMatchPattern, WindowMatchParams.FromExpression);
    }
    
    private static IWindowHandle[] FindMatchesInner(IEnumerable<IWindowHandle> allWindows, WindowMatchParams windowMatchParams)
    {
        var result = allWindows
            .Where(window => IsMatchInner(window, windowMatchParams))
            .OrderBy(x => x, SortByTitle)
            .ToArray();
        // Index is 1-based: Index 2 returns only the second sorted match, or nothing when fewer
        // than two windows matched. An Index of zero or less returns every match.
        if (windowMatchParams.Index > 0)
        {
            var itemIndex = windowMatchParams.Index - 1;
            if (result.Length > itemIndex)
            {
                return new[] {result[itemIndex]};
            }
            return Array.Empty<IWindowHandle>();
        }
        
        return result;
    }
}
