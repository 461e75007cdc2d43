/*
 * Matches windows against title expressions and caches each parsed expression by its text. From a
 * set of matches it can pick one by a one-based index, after ordering them by creation time, title
 * length, title and process id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using LorraLia.Shared.Services;
using PoeShared;
using PoeShared.Native;

namespace LorraLia.UI.Core.Services;

internal sealed partial class WindowMatcher : IWindowMatcher
{
    private readonly ConcurrentDictionary<string, WindowMatchParams> parsedExpressions =
        new();
    
    private static readonly IComparer<IWindowHandle> WindowComparer = new DynamicData.Binding.SortExpressionComparer<IWindowHandle>()
        .ThenByAscending(x => x.CreatedAt)
        .ThenByAscending(x => x.Title.Length)
        .ThenByAscending(x => x.Title)
        .ThenByAscending(x => x.ProcessId);

    public bool IsMatch(
        IWindowHandle window,
        WindowMatchParams windowMatchParams)
    {
        Guard.ArgumentNotNull(window, nameof(window));
            
        // Only the Title of the given parameters is used. It is parsed again as an expression, or
        // read from the cache, so the other fields of the passed value do not take part in the
        // match.
        return IsMatchingWindow(window, ConvertExpressionToWindowMatchParams(windowMatchParams.Title));
    }
        
    private WindowMatchParams ConvertExpressionToWindowMatchParams(string windowTitleExpression)
    {
        // A null or empty expression yields default parameters and is never added to the cache.
        return string.IsNullOrEmpty(windowTitleExpression) 
            ? default
            : parsedExpressions.GetOrAdd(windowTitleExpression, WindowMatchParams.FromExpression);
    }

    private static IWindowHandle[] IsMatch(IEnumerable<IWindowHandle> source, WindowMatchParams windowMatchParams)
    {
        var matchedWindows = source.Where(x => IsMatchingWindow(x, windowMatchParams));
        var sorted = matchedWindows.OrderBy(x => x, WindowComparer).ToArray();
        // Index is one-based, and zero or below returns every match in sorted order. For example,
        // Index 2 with three matches returns only the second, while Index 2 with one match fails
        // the length check and returns an empty array.
        if (windowMatchParams.Index <= 0)
        {
            return sorted;
        }

        if (sorted.Length > windowMatchParams.Index - 1)
        {
            return new[] {sorted[windowMatchParams.Index - 1]};
        }

        return Array.Empty<IWindowHandle>();
    }
}
