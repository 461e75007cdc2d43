/*
 * Keeps a live, sorted list of the auras that may be linked right now, and lets the user add,
 * remove and toggle aura ids in a list state evaluator through three commands. The constructor
 * builds a DynamicData pipeline over the shared context's AurasById. Each aura's own eligibility
 * observable filters it in or out, and the sort order is rebuilt whenever Context changes. Adding
 * an aura runs its checks in order: the id must be new, must resolve to a view model, must be
 * loaded unless disabled auras are allowed, and must not reach the context aura through trigger
 * links unless cyclic references are allowed. ItemsSource has to be set before the add or remove
 * command runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using DynamicData;
using DynamicData.Binding;
using DynamicData.Kernel;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.Shared.Services;
using LorraLia.Shared.ViewModels;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.Services;
using log4net;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Native;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PropertyTools.Wpf;
using ReactiveUI;

namespace LorraLia.UI.Core.ViewModels
{
    internal sealed partial class AuraListSelectorViewModel : DisposableReactiveObject, IAuraListStateEvaluatorEditor
    {
        private static readonly IFluentLog Logger = typeof(AuraListSelectorViewModel).PrepareLogger();
        /// <summary>
        /// Used when there is no Context: a plain ascending order by FullPath.
        /// </summary>
        private static readonly IComparer<IAuraViewModel> viewModelStaticComparer = SortExpressionComparer<IAuraViewModel>.Ascending(x => x.FullPath);
        
        private readonly ISharedContext lorraLiaService;
        /// <summary>
        /// The evaluator that the add and remove commands change; both dereference it directly.
        /// </summary>
        private IAuraListStateEvaluator itemsSource;
        private string addAuraButtonText;
        private IAuraContext context;
        private bool simpleMode;
        private bool allowDisabledAuras;
        private bool allowSelfLink;
        private bool allowCyclicReferences;
        private readonly ReadOnlyObservableCollection<IAuraViewModel> allAuraList;
        private readonly CommandWrapper addAuraCommand;
        private readonly CommandWrapper removeAuraCommand;
        private readonly CommandWrapper toggleAuraConditionCommand;

        private static IComparer<IAuraViewModel> GetComparerForContext(IAuraContext context)
        {
            // With a context path of "Combat\Buffs" (Windows separator), auras under the "Combat"
            // root sort ahead of those under "Utility". Within each group the order falls back to
            // FullPath through NaturalStringComparer.
            return context != null
                ? new AuraPathComparer(context).ThenBy(x => x.FullPath, new NaturalStringComparer())
                : viewModelStaticComparer;
        }

        public AuraListSelectorViewModel(ISharedContext lorraLiaService)
        {
            // In the pipeline below, each aura's filter result is updated whenever its observable
            // emits. Id keys are then dropped, and the comparer observable causes a full re-sort
            // each time Context is replaced.
            this.lorraLiaService = lorraLiaService;
            // The auras offered are those that may be linked now, ordered with the context's own
            // root folder first.
            lorraLiaService.AurasById.Connect()
                .FilterOnObservable(WhenIsAuraEnabledChanged)
                .RemoveKey()
                .Sort(this.WhenAnyValue(x => x.Context).Select(GetComparerForContext))
                .Bind(out allAuraList)
                .Subscribe()
                .AddTo(Anchors);
            // Each command takes an untyped parameter that its handler validates.
            addAuraCommand = CommandWrapper.Create<object>(AddAuraExecuted).AddTo(Anchors);
            removeAuraCommand = CommandWrapper.Create<object>(RemoveAuraExecuted).AddTo(Anchors);
            toggleAuraConditionCommand = CommandWrapper.Create<object>(ToggleAuraConditionExecuted).AddTo(Anchors);
        }

        /// <summary>
        /// An aura may be linked when it has an id and a name, is loaded (unless disabled auras are
        /// allowed) and is not the aura being edited (unless it may link itself).
        /// </summary>
        private static bool IsAuraEnabled(IAuraViewModel aura, IAuraContext context, bool allowDisabledAuras, bool allowSelfLink)
        {
            // An aura that does not implement ICanBeLoaded gives null for IsLoaded, which passes
            // the "!= false" test, so only a null Model excludes it. When the context is null or
            // has an empty Id, any aura passes the self-link test.
            return !string.IsNullOrEmpty(aura.Id) && !string.IsNullOrEmpty(aura.Name)
                   && (allowDisabledAuras || (aura as ICanBeLoaded)?.IsLoaded != false && aura.Model != null)
                   && (allowSelfLink || string.IsNullOrEmpty(context?.Id) || aura.Id != context.Id);
        }

        private IObservable<bool> WhenIsAuraEnabledChanged(IAuraViewModel aura)
        {
            // Emits whenever the aura's Model, Id or Name changes, or the editor's flags or
            // Context.Id change. Each emission re-reads all the current values, so the filter
            // always sees a consistent state.
            return aura
                .WhenAnyValue(x => x.Model, x => x.Id, x => x.Name)
                .ToUnit()
                .Merge(
                    this.WhenAnyValue(x => x.AllowDisabledAuras, x => x.AllowSelfLink, x => x.Context.Id)
                        .ToUnit())
                .Select(_ => IsAuraEnabled(aura, Context, AllowDisabledAuras, AllowSelfLink));
        }

        public ReadOnlyObservableCollection<IAuraViewModel> AllAuraList => allAuraList;

        /// <summary>
        /// Affects both the offered list, through the filter, and the check made in
        /// AddAuraExecuted.
        /// </summary>
        public bool AllowDisabledAuras
        {
            get => allowDisabledAuras;
            set => RaiseAndSetIfChanged(ref allowDisabledAuras, value);
        }

        public bool AllowSelfLink
        {
            get => allowSelfLink;
            set => RaiseAndSetIfChanged(ref allowSelfLink, value);
        }

        public IAuraListStateEvaluator ItemsSource
        {
            get => itemsSource;
            set => RaiseAndSetIfChanged(ref itemsSource, value);
        }
        
        public string AddAuraButtonText
        {
            get => addAuraButtonText;
            set => RaiseAndSetIfChanged(ref addAuraButtonText, value);
        }

        public bool SimpleMode
        {
            get => simpleMode;
            set => RaiseAndSetIfChanged(ref simpleMode, value);
        }

        public IAuraContext Context
        {
            get => context;
            set => RaiseAndSetIfChanged(ref context, value);
        }

        /// <summary>
        /// Read only by CheckCyclicReference; the offered list ignores it.
        /// </summary>
        public bool AllowCyclicReferences
        {
            get => allowCyclicReferences;
            set => RaiseAndSetIfChanged(ref allowCyclicReferences, value);
        }

        public CommandWrapper AddAuraCommand => addAuraCommand;

        public CommandWrapper RemoveAuraCommand => removeAuraCommand;

        public CommandWrapper ToggleAuraConditionCommand => toggleAuraConditionCommand;

        private void ToggleAuraConditionExecuted(object obj)
        {
            var viewModel = obj as IAuraEvaluator ?? throw new ArgumentOutOfRangeException(nameof(obj), obj, null);
            // Both null and false become true, and true becomes false, so an unset expectation
            // turns into "expect active".
            viewModel.ExpectedIsActive = viewModel.ExpectedIsActive == true ? false : true;
        }

        private void RemoveAuraExecuted(object obj)
        {
            // The parameter is either a raw id or the aura view model whose id is used.
            var auraId = obj switch
            {
                string id => id,
                IAuraViewModel x => x.Id,
                _ => throw new ArgumentOutOfRangeException(nameof(obj), obj, null)
            };
            
            itemsSource.Remove(auraId);
        }

        private void AddAuraExecuted(object obj)
        {
            var auraId = obj switch
            {
                string id => id,
                IAuraViewModel x => x.Id,
                _ => throw new ArgumentOutOfRangeException(nameof(obj), obj, "Must be either string or IAuraViewModel")
            };

            // Duplicates are rejected before the lookup, so adding an id twice never reaches the
            // other checks.
            if (itemsSource.Contains(auraId))
            {
                throw new InvalidOperationException($"Aura already added");
            }
            
            var auraViewModel = lorraLiaService.AurasById.Lookup(auraId);
            if (!auraViewModel.HasValue)
            {
                throw new InvalidOperationException($"View model for aura with Id {auraId} was not found");
            }
            
            if (!AllowDisabledAuras)
            {
                // This repeats the loaded rule from IsAuraEnabled, so a command parameter that
                // bypasses the filtered list is still checked.
                if ((auraViewModel.Value as ICanBeLoaded)?.IsLoaded == false || auraViewModel.Value.Model == null)
                {
                    throw new InvalidOperationException($"Aura with Id {auraId} is currently disabled");
                }
            }

            // Can throw, and it runs before Add, so a rejected aura leaves ItemsSource unchanged.
            CheckCyclicReference(auraViewModel.Value);
            
            itemsSource.Add(auraId);
        }

        private void CheckCyclicReference(IAuraViewModel auraTreeViewModel)
        {
            // Without a context there is no aura to find a cycle back to. The add still goes
            // ahead, with only a warning logged.
            if (Context == null)
            {
                Logger.Warn("Context is not set, can't verify cyclic references");
                return;
            }
            
            // Links are read from the trigger properties of the aura's model. A model whose
            // Properties are not AuraModelProperties contributes no links, and only triggers
            // implementing IHasLinkedAuraIds contribute any.
            var allOverlaysRelatedToContext = GetNextLevelDescendants(lorraLiaService,
                    x => ((x.Model?.Properties as AuraModelProperties)?.TriggerProperties)
                             .EmptyIfNull()
                             .Where(aura => aura != null)
                             .Select(aura => aura.Value)
                             .OfType<IHasLinkedAuraIds>()
                             .SelectMany(aura => aura.LinkedAuraIds.EmptyIfNull()),
                    auraTreeViewModel);

            // Suppose A is being edited and B is added, where B's trigger links C and C links A. A
            // is then reachable from B, so the add throws. The start is included, so adding the
            // context aura itself also counts as a cycle.
            if (allOverlaysRelatedToContext.Any(x => x.Id == Context.Id) && !AllowCyclicReferences)
            {
                throw new InvalidOperationException($"Adding {auraTreeViewModel.Name} will cause circular reference to {Context.Id}");
            }
            
            // Logged whenever the check passes, including when a cycle exists but is allowed.
            Logger.Warn($"Linked aura {auraTreeViewModel}, linked auras: {allOverlaysRelatedToContext.Select(x => x.ToString()).ToStringTable()}");
        }

        /// <summary>
        /// Ranks auras only by whether their root folder equals the context's root. Everything else
        /// compares as equal, so the final order within a group is left to the comparer chained
        /// after it.
        /// </summary>
        /// <summary>
        /// The auras reachable from the start through the links the extractor reads, the start
        /// included.
        /// </summary>
        private static IReadOnlyList<IAuraViewModel> GetNextLevelDescendants(ISharedContext context, Func<IAuraViewModel, IEnumerable<string>> linksExtractor, IAuraViewModel start)
        {
            // A breadth-first walk in which the list serves as both the queue and the visited set.
            // The loop re-reads Count on every pass, so newly appended auras are expanded in turn.
            // Ids that fail to resolve are dropped, and Contains together with Distinct keep each
            // aura to a single entry.
            var result = new List<IAuraViewModel> { start };
            for (var i = 0; i < result.Count; i++)
            {
                result.AddRange(linksExtractor(result[i])
                    .Select(x => context.AurasById.Lookup(x).ValueOrDefault())
                    .Where(x => x != null && !result.Contains(x))
                    .Distinct()
                    .ToArray());
            }

            return result;
        }

        private sealed class AuraPathComparer : IComparer<IAuraViewModel>
        {
            /// <summary>
            /// Only constructed with a non-null context, in GetComparerForContext. Its Path is read
            /// on each comparison, so the comparer follows path changes without being rebuilt.
            /// </summary>
            private readonly IAuraContext context;

            public AuraPathComparer(IAuraContext context)
            {
                this.context = context;
            }

            public static bool ArePathsInSameRoot(string first, string second)
            {
                if (string.Equals(first, second))
                {
                    return true;
                }

                if (second == null)
                {
                    return false;
                }

                if (first == null)
                {
                    return false;
                }

                var firstRoot = GetRoot(first);
                var secondRoot = GetRoot(second);
                return firstRoot == secondRoot;
            }

            /// <summary>
            /// The root is the text before the first separator, so "Combat\Heal" gives "Combat". A
            /// path with no separator, or one that starts with a separator, is returned whole. Null
            /// and empty paths give an empty root.
            /// </summary>
            private static string GetRoot(string path)
            {
                if (string.IsNullOrEmpty(path))
                {
                    return string.Empty;
                }

                var separatorIdx = path.IndexOf(Path.DirectorySeparatorChar);
                if (separatorIdx > 0)
                {
                    return path.Substring(0, separatorIdx);
                }

                return path;
            }

            public int Compare(IAuraViewModel x, IAuraViewModel y)
            {
                // Null auras sort before non-null ones.
                if (ReferenceEquals(x, y))
                {
                    return 0;
                }

                if (y == null)
                {
                    return 1;
                }

                if (x == null)
                {
                    return -1;
                }

                var xRoot = GetRoot(x.Path);
                var yRoot = GetRoot(y.Path);
                // A tie here leaves the order to the FullPath comparer chained after this one.
                if (xRoot == yRoot)
                {
                    return 0;
                }

                var contextRoot = GetRoot(context.Path);
                if (xRoot == contextRoot)
                {
                    return -1;
                }

                if (yRoot == contextRoot)
                {
                    return 1;
                }

                // When neither root matches the context root, the two auras are treated as equal,
                // so foreign roots are ordered only by FullPath.
                return 0;
            }
        }
    }
}
