using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DynamicData.Binding;
using LorraLia.Shared.Services;
using JetBrains.Annotations;
using PoeShared.Native;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Core.Services
{
    internal sealed partial class WindowMatcher : IWindowMatcher
    {
        /// <summary>
        /// Parsed expressions are cached per raw token string for the lifetime of this matcher
        /// instance. The concurrent dictionary lets several callers fill it at once.
        /// </summary>
        private readonly ConcurrentDictionary<string, WindowMatchParams> Cache = new ConcurrentDictionary<string, WindowMatchParams>();
        private static readonly IComparer<IWindowHandle> WindowMatchComparer = new SortExpressionComparer<IWindowHandle>()
            .ThenByAscending(x => x.CreatedAt)
            .ThenByAscending(x => x.Title.Length)
            .ThenByAscending(x => x.Title)
            .ThenByAscending(x => x.ProcessId);

        public bool IsMatch(IWindowHandle windowHandle, WindowMatchParams windowMatchParams)
        {
            Guards.Guard.ArgumentNotNull(windowHandle, nameof(windowHandle));
            
            // Unlike FindMatches, the whole Title is parsed as one expression here, with no
            // whitespace splitting and no arrow handling.
            var expression = GetExpression(windowMatchParams.Title);
            var result = IsMatchInternal(windowHandle, expression);
            return result;
        }

        public IWindowHandle[] FindMatches(IEnumerable<IWindowHandle> candidates, WindowMatchParams windowMatchParams)
        {
            // A null title becomes an empty string and gives one empty token. That token parses to
            // empty params, which match no window, so the result is empty.
            var spaceSeparated = Regex.Split(windowMatchParams.Title ?? string.Empty, @"\s+");
            var result = Array.Empty<IWindowHandle>();
            // Each plain token replaces result with its own matches from nextCandidates. For "a
            // b", only b's matches are returned, both tokens being searched over all candidates.
            var nextCandidates = candidates;
            foreach (var text in spaceSeparated)
            {
                // "->" chains tokens: in "a -> b", b is searched only among a's matches.
                if (text == @"->")
                {
                    nextCandidates = result;
                    continue;
                }

                // "<-" gives a fallback: in "a <- b", a's matches are returned if there are any;
                // otherwise b is searched over all candidates.
                if (text == @"<-")
                {
                    if (result.Length > 0)
                    {
                        break;
                    }
                    
                    nextCandidates = candidates;
                    continue;
                }
                var expression = GetExpression(text);
                result = FindMatchesInternal(nextCandidates, expression);
            }
            return result;
        }

        [NotNull]
        private WindowMatchParams GetExpression(string inputString)
        {
            // Null or empty input is never cached; each call builds a fresh, empty
            // WindowMatchParams.
            return string.IsNullOrEmpty(inputString) ? new WindowMatchParams() : Cache.GetOrAdd(inputString, WindowMatchParams.FromExpression);
        }

        private static IWindowHandle[] FindMatchesInternal(IEnumerable<IWindowHandle> windowHandles, WindowMatchParams windowMatchParams)
        {
            var matches = windowHandles
                .Where(x => IsMatchInternal(x, windowMatchParams))
                .OrderBy(x => x, WindowMatchComparer)
                .ToArray();
            // An Index of zero or below means no selection, and every match is returned.
            if (windowMatchParams.Index <= 0)
            {
                return matches;
            }
            // Index is 1-based: Index 2 gives targetIndex 1, the second match. If only one window
            // matched, the result is empty.
            var targetIndex = windowMatchParams.Index - 1;
            if (matches.Length > targetIndex)
            {
                return new[] {matches[targetIndex]};
            }
            return Array.Empty<IWindowHandle>();
        }

        /// <summary>
        /// A window matches an expression that is its title, part of its title, its process name
        /// or its handle in hexadecimal (ignoring case); an empty expression matches no window.
        /// </summary>
        private static bool IsMatchInternal(IWindowHandle window, WindowMatchParams windowMatchParams)
        {
            var expression = windowMatchParams.Title;
            if (string.IsNullOrEmpty(expression))
            {
                return false;
            }

            return window.Title?.Contains(expression, StringComparison.OrdinalIgnoreCase) == true ||
                   string.Equals(window.ProcessName, expression, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(window.Handle.ToHexadecimal(), expression, StringComparison.OrdinalIgnoreCase);
        }
    }
}
