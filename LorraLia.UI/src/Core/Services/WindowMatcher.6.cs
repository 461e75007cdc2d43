/*
 * Matches windows against title expressions, parsing each distinct expression into match
 * parameters once and caching the result. IsMatch checks one window against a whole title.
 * FindMatches splits the title into steps, where '>' narrows the candidates and '|' falls back to
 * all windows. Each step sorts its matches by creation time, title length, title and process id,
 * and can keep a single match chosen by a one-based index.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Text.RegularExpressions;
using DynamicData;
using DynamicData.Binding;
using LorraLia.OnTopReplica;
using LorraLia.Shared.Services;
using Guards;
using log4net;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Core.Services
{
    internal sealed partial class WindowMatcher : IWindowMatcher
    {
        /// <summary>
        /// Thread-safe cache from expression text to parsed parameters; nothing in this code
        /// removes entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, WindowMatchParams> cachedMatchExpressions = new();

        private static readonly IComparer<IWindowHandle> MatchSortComparer = new SortExpressionComparer<IWindowHandle>()
            .ThenByAscending(x => x.CreatedAt)
            .ThenByAscending(x => x.Title.Length)
            .ThenByAscending(x => x.Title)
            .ThenByAscending(x => x.ProcessId);

        public bool IsMatch(IWindowHandle window, WindowMatchParams matchParams)
        {
            Guard.ArgumentNotNull(window, nameof(window));

            // Only the Title of matchParams is used, and it is parsed as one expression without
            // splitting on '>' or '|'.
            return IsMatchInternal(window, GetMatchParams(matchParams.Title));
        }

        public IWindowHandle[] FindMatches(IEnumerable<IWindowHandle> windows, WindowMatchParams matchParams)
        {
            // The split keeps '>' and '|' as their own tokens. So "a>b" gives "a", ">", "b",
            // and "b" is then searched only among the matches for "a". "a|b" gives "a", "|", "b",
            // and "b" is searched over all windows only if "a" found nothing.
            var tokens = Regex.Split(matchParams.Title ?? string.Empty, @"([>|])");

            var current = Array.Empty<IWindowHandle>();
            var currentHandles = windows;
            // Each non-separator token replaces current with its own matches; empty tokens are
            // parsed as well. For "a|b" where "a" matches nothing, '|' resets the candidates to
            // all windows and the matches for "b" are returned.
            foreach (var token in tokens)
            {
                if (token == ">")
                {
                    currentHandles = current;
                    continue;
                }

                if (token == "|")
                {
                    if (current.Length != 0)
                    {
                        // The first alternative with any matches wins, and the remaining tokens
                        // are ignored.
                        break;
                    }
                    currentHandles = windows;
                    continue;
                }
                
                current = FindMatchesInternal(currentHandles, GetMatchParams(token));
            }
            
            return current;
        }

        private WindowMatchParams GetMatchParams(string expression)
        {
            // An empty expression maps to default parameters without touching the cache.
            return string.IsNullOrEmpty(expression) ? default : cachedMatchExpressions.GetOrAdd(expression, WindowMatchParams.FromExpression);
        }
        
        private static IWindowHandle[] FindMatchesInternal(IEnumerable<IWindowHandle> windows, WindowMatchParams matchParams)
        {
            var matches = windows.Where(x => IsMatchInternal(x, matchParams)).OrderBy(x => x, MatchSortComparer).ToArray();
            // An index of 0 or less returns all matches. Otherwise the index is one-based: Index 2
            // with three matches returns only the second in sort order, and Index 4 returns an
            // empty array.
            if (matchParams.Index <= 0)
            {
                return matches;
            }
            var index = matchParams.Index - 1;
            return matches.Length > index ? new[] {matches[index]} : Array.Empty<IWindowHandle>();
        }
    }
}
