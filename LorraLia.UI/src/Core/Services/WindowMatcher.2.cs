/*
 * Matches window handles against rules that are parsed from title expressions and cached per title
 * string. Resolve keeps the windows that match a rule, orders them by creation time and then by
 * title and process id, and either returns all of them or picks one by the rule's 1-based Index.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DynamicData.Binding;
using LorraLia.Shared.Services;
using PoeShared;
using PoeShared.Native;

namespace LorraLia.UI.Core.Services;

internal sealed partial class WindowMatcher : IWindowMatcher
{
    private static readonly IComparer<IWindowHandle> SortComparer = SortExpressionComparer<IWindowHandle>.Ascending(x => x.CreatedAt).ThenByAscending(x => x.Title.Length).ThenByAscending(x => x.Title).ThenByAscending(x => x.ProcessId);
    
    public bool IsMatch(IWindowHandle ptr, WindowMatchParams rule)
    {
        Guard.ArgumentNotNull(ptr, nameof(ptr));
            
        // The match uses the rule parsed from rule.Title, not the passed rule itself.
        return IsMatchCore(ptr, GetRuleByTitle(rule.Title));
    }

    private WindowMatchParams GetRuleByTitle(string? title)
    {
        if (string.IsNullOrEmpty(title))
        {
            // A null or empty title yields the default parameters, without parsing or caching
            // anything.
            return default;
        }
        // GetOrAdd may run the parser more than once under concurrent calls, but only one result
        // is stored per title.
        return matchRuleCache.GetOrAdd(title, WindowMatchParams.FromExpression);
    }

    private readonly ConcurrentDictionary<string, WindowMatchParams> matchRuleCache = new();

    private static IWindowHandle[] Resolve(IEnumerable<IWindowHandle> windows, WindowMatchParams rule)
    {
        var filteredWindows = windows.Where(ptr => IsMatchCore(ptr, rule));
        var sortedWindows = filteredWindows.OrderBy(x => x, SortComparer).ToArray();

        // An Index of zero or below means no selection, so every matching window is returned.
        if (rule.Index <= 0)
        {
            return sortedWindows;
        }

        // Index is 1-based. For example, Index 2 picks sortedWindows[1], and fewer than two
        // matches returns an empty array.
        var index = rule.Index - 1;
        if (sortedWindows.Length > index)
        {
            return new[] {sortedWindows[index]};
        }

        return Array.Empty<IWindowHandle>();
    }
}
