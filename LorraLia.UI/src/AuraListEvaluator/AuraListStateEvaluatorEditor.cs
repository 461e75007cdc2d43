/*
 * A view model for editing a state evaluator that is built from a list of aura and folder
 * evaluators. It exposes wrapped evaluator containers through Items, evaluator counters and link
 * and button-text settings with change notification, and handlers that toggle or remove
 * evaluators. CanProcess filters candidate auras and CreateComparer orders them, optionally
 * relative to the current context. The nested EvaluatorListFactory takes the editor and a
 * scheduler, supplies the state evaluator's live lists or empty ones when it is null, and wraps
 * each list evaluator in a matching container view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using LorraLia.Shared.ViewModels;
using Humanizer;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PropertyBinder;
using PropertyTools.Wpf;
using ReactiveUI;

namespace LorraLia.UI.AuraListEvaluator
{
    internal sealed class AuraListStateEvaluatorEditor : AuraPropertiesEditorBase<IAuraListStateEvaluator>, IAuraListStateEvaluatorEditor
    {
        /// <summary>
        /// Comparer that CreateComparer falls back to when no context is supplied.
        /// </summary>
        private static readonly IComparer<IAuraViewModel> ViewModelComparer;

        private static readonly Binder<AuraListStateEvaluatorEditor> Binder = new Binder<AuraListStateEvaluatorEditor>();
        private readonly IAuraListEvaluatorViewModel listEvaluatorViewModel;
        private readonly IReadOnlyObservableCollection<IAuraEvaluator> items;
        private readonly IReadOnlyObservableCollection<IDisposableReactiveObject> evaluators;

        /// <summary>
        /// Read-only view over the container wrappers, for binding.
        /// </summary>
        public IReadOnlyObservableCollection<IDisposableReactiveObject> Items => evaluators;
        
        private bool isOpen;

        public bool IsOpen => isOpen;

        private readonly CommandWrapper removeEvaluatorCommand;

        public CommandWrapper RemoveEvaluatorCommand => removeEvaluatorCommand;

        private int activeEvaluatorsCount;

        public int ActiveEvaluatorsCount
        {
            get => activeEvaluatorsCount;
            // The private setter skips equal values, so bindings get PropertyChanged only on a
            // real change.
            private set
            {
                if (ActiveEvaluatorsCount == value)
                {
                    return;
                }
                activeEvaluatorsCount = value;
                this.RaisePropertyChanged(nameof(ActiveEvaluatorsCount));
            }
        }

        private int inactiveEvaluatorsCount;

        public int InactiveEvaluatorsCount => inactiveEvaluatorsCount;

        private int unknownEvaluatorsCount;

        public int UnknownEvaluatorsCount => unknownEvaluatorsCount;

        private string addAuraButtonText;

        public string AddAuraButtonText
        {
            get => addAuraButtonText;
            set
            {
                // Ordinal comparison, so a change in case alone still counts as a new value and
                // raises a notification.
                if (string.Equals(addAuraButtonText, value, StringComparison.Ordinal))
                {
                    return;
                }
                addAuraButtonText = value;
                this.RaisePropertyChanged(nameof(AddAuraButtonText));
            }
        }

        private bool showLinks;

        public bool ShowLinks
        {
            get => showLinks;
            set
            {
                if (showLinks == value)
                {
                    return;
                }
                showLinks = value;
                this.RaisePropertyChanged(nameof(ShowLinks));
            }
        }

        private IAuraContext context;

        public IAuraContext Context => context;

        /// <summary>
        /// An aura passes only if it has both an Id and a Name, is usable (not archived and has a
        /// Model, unless forceRecipes), and is not the context's own aura (unless ignoreContext).
        /// For example, an archived aura is rejected with forceRecipes false but accepted with it
        /// true. A null context, or one with no Id, never excludes anything.
        /// </summary>
        private static bool CanProcess(IAuraViewModel source, IAuraContext context, bool forceRecipes, bool ignoreContext)
        {
            var hasValidId = !string.IsNullOrEmpty(source.Id) && !string.IsNullOrEmpty(source.Name);
            var recipesOk = (!source.IsArchived && source.Model != null) || forceRecipes;
            var contextOk = (string.IsNullOrEmpty(context?.Id) || source.Id != context.Id) || ignoreContext;
            var retVal = hasValidId && recipesOk && contextOk;
            return retVal;
        }

        /// <summary>
        /// With a context, auras are ordered first by AuraPathComparer for that context, and ties
        /// are broken by FullPath in natural order, so "Aura2" sorts before "Aura10".
        /// </summary>
        private static IComparer<IAuraViewModel> CreateComparer(IAuraContext context)
        {
            if (context != null)
            {
                return ComparerChainingExtensions.ThenBy<IAuraViewModel, string>(
                    new AuraPathComparer(context),
                    x => x.FullPath,
                    new NaturalStringComparer());
            }
            return ViewModelComparer;
        }

        /// <summary>
        /// Only IAuraEvaluator arguments are accepted, and anything else throws. The call inverts
        /// ExpectedIsActive, so two calls restore the original value.
        /// </summary>
        private void ToggleEvaluator(object arg)
        {
            if (arg is not IAuraEvaluator setEvaluator)
            {
                throw new ArgumentOutOfRangeException(nameof(arg), arg, $@"Incorrect arg passed to toggle evaluator");
            }

            var oldValue = setEvaluator.ExpectedIsActive;
            var newVal = !oldValue;
            setEvaluator.ExpectedIsActive = newVal;
        }

        /// <summary>
        /// Accepts either container kind, unwraps its Source list evaluator and removes that
        /// evaluator from the edited Source. Any other argument, including null, throws
        /// ArgumentOutOfRangeException before anything is removed.
        /// </summary>
        private void RemoveEvaluator(object arg)
        {
            var container = arg as AuraEvaluatorContainerForDirectoryViewModel;
            var containerForAura = arg as AuraEvaluatorContainerForAuraViewModel;

            IAuraListEvaluator evaluator;
            if (container != null)
            {
                evaluator = container.Source;
            }
            else if (containerForAura != null)
            {
                evaluator = containerForAura.Source;
            }
            else
            {
                throw new ArgumentOutOfRangeException(nameof(arg), arg, $@"Incorrect arg passed to remove evaluator");
            }
            
            Source.Remove(evaluator);
        }

        private sealed class EvaluatorListFactory
        {
            /// <summary>
            /// Set by the creator before use, since every method logs through editor.Log.
            /// </summary>
            public AuraListStateEvaluatorEditor editor;
            public IScheduler scheduler;

            /// <summary>
            /// Returns the state evaluator's own list, not a copy, so later changes to it reach
            /// subscribers. For null it returns a new empty list, so callers always have something
            /// to observe. The log messages are built inside lambdas, so they are formatted only
            /// when debug logging evaluates them.
            /// </summary>
            internal IObservableList<IAuraListEvaluator> GetListEvaluators(IAuraListStateEvaluator stateEvaluator)
            {
                if (stateEvaluator != null)
                {
                    editor.Log.Debug(() => ResourceStrings.hufltysusq(40236) + ResourceStrings.hufltysusq(40225).ToQuantity(stateEvaluator.ListEvaluators.Count, ShowQuantityAs.Numeric));
                    return stateEvaluator.ListEvaluators;
                }

                editor.Log.Debug(() => ResourceStrings.hufltysusq(40274));
                return new SourceListEx<IAuraListEvaluator>();
            }

            /// <summary>
            /// Picks the wrapper by runtime type: AuraListEvaluator2 gets an aura container and
            /// FolderEvaluatorContainer a directory container, both sharing the editor's log and
            /// the factory's scheduler. Any other type throws.
            /// </summary>
            internal IDisposableReactiveObject CreateEvaluatorContainer(IAuraListEvaluator evaluator)
            {
                if (evaluator is AuraListEvaluator2 auraEvaluator)
                {
                    return new AuraEvaluatorContainerForAuraViewModel(editor.Log, auraEvaluator, scheduler);
                }

                if (evaluator is FolderEvaluatorContainer folderEvaluator)
                {
                    return new AuraEvaluatorContainerForDirectoryViewModel(editor.Log, folderEvaluator, scheduler);
                }

                throw new ArgumentOutOfRangeException(ResourceStrings.hufltysusq(40208), evaluator, $"{ResourceStrings.hufltysusq(40206)}{evaluator}");
            }

            /// <summary>
            /// Mirrors GetListEvaluators for the plain evaluator list: the live list when a state
            /// evaluator exists, otherwise a fresh empty one.
            /// </summary>
            internal IObservableList<IAuraEvaluator> GetEvaluators(IAuraListStateEvaluator stateEvaluator)
            {
                if (stateEvaluator != null)
                {
                    editor.Log.Debug(() => ResourceStrings.hufltysusq(40657) + ResourceStrings.hufltysusq(40646).ToQuantity(stateEvaluator.Evaluators.Count, ShowQuantityAs.Numeric));
                    return stateEvaluator.Evaluators;
                }

                editor.Log.Debug(() => ResourceStrings.hufltysusq(40305));
                return new SourceListEx<IAuraEvaluator>();
            }
        }
    }
}
