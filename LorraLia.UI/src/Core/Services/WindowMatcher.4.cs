/*
 * Matches window handles against title expressions. FindMatches splits a pipe-separated expression
 * into parts and evaluates each part against either the full window list or the previous result.
 * Parsed expressions are cached by their text. Matches are sorted with a fixed comparer before an
 * optional 1-based index picks a single window.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DynamicData.Binding;
using LorraLia.Shared.Services;
using Guards;
using PoeShared.Native;

namespace LorraLia.UI.Core.Services
{
    internal sealed partial class WindowMatcher : IWindowMatcher
    {
        /// <summary>
        /// Shared across calls; each distinct expression text is parsed once through
        /// WindowMatchParams.FromExpression and then reused.
        /// </summary>
        private readonly ConcurrentDictionary<string, WindowMatchParams> cache = new ConcurrentDictionary<string, WindowMatchParams>();
        /// <summary>
        /// Orders by creation time, then shorter title, then title text, then process id, so index
        /// selection is repeatable for the same set of windows.
        /// </summary>
        private static readonly IComparer<IWindowHandle> Comparer = new SortExpressionComparer<IWindowHandle>()
            .ThenByAscending(x => x.CreatedAt)
            .ThenByAscending(x => x.Title.Length)
            .ThenByAscending(x => x.Title)
            .ThenByAscending(x => x.ProcessId);

        public bool IsMatch(IWindowHandle windowHandle, WindowMatchParams @params)
        {
            Guard.ArgumentNotNull(windowHandle, nameof(windowHandle));

            // The whole Title is treated as one expression; unlike FindMatches, no pipe splitting
            // happens here.
            return IsMatchInternal(windowHandle, ParseExpression(@params.Title));
        }
        
        public IWindowHandle[] FindMatches(IEnumerable<IWindowHandle> windowsList, WindowMatchParams @params)
        {
            // Splits on a pipe with at most one space on each side, e.g. "a|&&|b" gives "a", "&&",
            // "b", so b is matched only among a's results.
            var subExpressions = Regex.Split(@params.Title ?? string.Empty, @"\s?\|\s?");

            var mainResult = Array.Empty<IWindowHandle>();
            var computeFrom = windowsList;
            foreach (var subExpression in subExpressions)
            {
                if (subExpression == "&&")
                {
                    // Narrows the next part to the windows matched so far.
                    computeFrom = mainResult;
                } 
                else if (subExpression == "||")
                {
                    if (mainResult.Length > 0)
                    {
                        break;
                    }

                    computeFrom = windowsList;
                }
                else
                {
                    // Each plain part overwrites the result, so the last evaluated part decides
                    // what is returned.
                    mainResult = GetMatches(computeFrom, ParseExpression(subExpression));
                }
            }

            return mainResult;
        }
        
        private WindowMatchParams ParseExpression(string expression)
        {
            // Null or empty text is not cached and yields a default WindowMatchParams.
            return !string.IsNullOrEmpty(expression) ? cache.GetOrAdd(expression, WindowMatchParams.FromExpression) : default;
        }

        private static IWindowHandle[] GetMatches(IEnumerable<IWindowHandle> windowsList, WindowMatchParams @params)
        {
            var matchedWindows = windowsList.Where(x => IsMatchInternal(x, @params)).OrderBy(x => x, Comparer).ToArray();
            return ExtractPart(matchedWindows, @params);
        }

        private static IWindowHandle[] ExtractPart(IWindowHandle[] foundWindows, WindowMatchParams searchParams)
        {
            // Index is 1-based; zero or a negative value returns every match.
            if (searchParams.Index <= 0)
            {
                return foundWindows;
            }

            // E.g. Index 2 over three matches returns only the second; Index 5 returns an empty
            // array.
            var resultIndex = searchParams.Index - 1;
            if (foundWindows.Length > resultIndex)
            {
                return new[] {foundWindows[resultIndex]};
            }

            return Array.Empty<IWindowHandle>();
        }
    }
}
