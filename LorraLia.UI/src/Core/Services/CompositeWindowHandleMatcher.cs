/*
 * Combines a list of window matchers into one Matcher that accepts a window when any matcher in
 * the list accepts it. Each change to the list builds a new matcher, which ReactiveUI publishes
 * through the Matcher property.
 */
using System.Linq;
using System.Reactive.Linq;
using DynamicData;
using LorraLia.Shared.Services;
using PoeShared.Logging;
using PoeShared.Native;
using PoeShared.Scaffolding;
using ReactiveUI;

namespace LorraLia.UI.Core.Services
{
    internal sealed class CompositeWindowHandleMatcher : DisposableReactiveObject, IComplexWindowHandleMatcher
    {
        private readonly SourceListEx<IWindowHandleMatcher> matchers;
        private readonly ObservableAsPropertyHelper<IWindowHandleMatcher> matcher;

        public CompositeWindowHandleMatcher()
        {
            matchers = new SourceListEx<IWindowHandleMatcher>();
            matcher = matchers.Connect()
                .Select(BuildMatcher)
                .ToProperty(this, x => x.Matcher);
        }

        public IWindowHandleMatcher Matcher => matcher.Value;

        private static readonly IFluentLog Log = typeof(CompositeWindowHandleMatcher).PrepareLogger();

        private LambdaWindowHandleMatcher BuildMatcher(IChangeSet<IWindowHandleMatcher> changes)
        {
            // The change set is ignored because the lambda reads the live collection each time it
            // is called.
            return new LambdaWindowHandleMatcher(IsMatch);
        }

        private bool IsMatch(IWindowHandle window)
        {
            // With an empty list, Any returns false and no window matches.
            return matchers.Collection.Any(x => x.IsMatch(window));
        }
    }
}
