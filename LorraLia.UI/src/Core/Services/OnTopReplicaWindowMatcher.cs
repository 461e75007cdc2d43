/*
 * Matches windows against title filter expressions and returns them in a stable order: creation
 * time, title length, title, then process id. Parsed parameters are cached per expression string,
 * so a repeated expression is parsed once. FindMatches splits a compound expression on && and
 * treats the any-window and next-window tokens as operators that change which set the following
 * filter runs on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DynamicData.Binding;
using LorraLia.OnTopReplica;
using LorraLia.Shared.Services;
using Guards;

namespace LorraLia.UI.Core.Services
{
    internal sealed partial class OnTopReplicaWindowMatcher : IWindowMatcher
    {
        private readonly ConcurrentDictionary<string, WindowMatchParams> matchParamsCache = new ConcurrentDictionary<string, WindowMatchParams>();
        private static readonly IComparer<IWindowHandle> ItemsOrder = new SortExpressionComparer<IWindowHandle>()
            .ThenByAscending(x => x.CreatedAt)
            .ThenByAscending(x => x.Title.Length)
            .ThenByAscending(x => x.Title)
            .ThenByAscending(x => x.ProcessId);
        
        public bool IsMatch(IWindowHandle window, WindowMatchParams matchParams)
        {
            Guard.ArgumentNotNull(window, nameof(window));

            // The whole title is resolved as one expression here, with no && splitting.
            return PerformSingleMatch(window, ResolveParams(matchParams.Title));
        }

        public IWindowHandle[] FindMatches(IEnumerable<IWindowHandle> windows, WindowMatchParams matchParams)
        {
            var splitExpressions = Regex.Split(matchParams.Title ?? string.Empty, @"\s*&&\s*");
            var matchResult = Array.Empty<IWindowHandle>();
            var matchSet = windows;
            // A plain filter replaces matchResult but keeps matchSet, so A && B yields B over all
            // windows, while A && any && B runs B over A's matches; a leading any token makes the
            // set the still-empty result.
            foreach (var windowFilterExpression in splitExpressions)
            {
                if (string.Equals(windowFilterExpression, WindowMatchParams.ANY_WINDOW_EXPRESSION))
                {
                    matchSet = matchResult;
                    continue;
                }

                if (string.Equals(windowFilterExpression, WindowMatchParams.NEXT_WINDOW_EXPRESSION))
                {
                    // Next-window acts as a fallback: earlier matches are returned, otherwise the
                    // following filter searches all windows again.
                    if (matchResult.Length != 0)
                    {
                        break;
                    }
                    matchSet = windows;
                    continue;
                }

                matchResult = PerformSingleMatches(matchSet, ResolveParams(windowFilterExpression));
            }

            return matchResult;
        }

        /// <summary>
        /// A null or empty expression, such as the single empty part of a null title, resolves to
        /// default parameters without touching the cache.
        /// </summary>
        private WindowMatchParams ResolveParams(string windowFilterExpression) => string.IsNullOrEmpty(windowFilterExpression)
            ? default
            : matchParamsCache.GetOrAdd(windowFilterExpression, WindowMatchParams.FromExpression);

        private static IWindowHandle[] PerformSingleMatches(IEnumerable<IWindowHandle> initialWindows, WindowMatchParams matchParams)
        {
            var result = initialWindows
                .Where(x => PerformSingleMatch(x, matchParams))
                .OrderBy(x => x, ItemsOrder)
                .ToArray();

            if (matchParams.Index <= 0)
            {
                return result;
            }
            
            // Index is one-based: Index 2 over three matches returns the second; Index 4 returns
            // none.
            var windowIndex = matchParams.Index - 1;
            if (result.Length <= windowIndex)
            {
                return Array.Empty<IWindowHandle>();
            }
            return new[] { result[windowIndex] };
        }
    }
}
