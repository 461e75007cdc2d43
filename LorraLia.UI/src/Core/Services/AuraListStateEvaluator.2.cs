/*
 * Keeps a keyed set of evaluators, each pairing an aura id with an expected active state, and
 * exposes them as read-only observable collections plus a count. Add builds an evaluator that
 * receives this owner and the shared map of auras by id, and puts it into the keyed cache that
 * Remove, Contains and Clear also act on. Saving writes one condition per evaluator whose aura is
 * resolved, and loading clears the set and rebuilds it from the valid conditions. An evaluator
 * counts as active when its aura's active state equals the expected one.
 */
using DynamicData;
using DynamicData.Binding;
using JetBrains.Annotations;
using log4net;
using PoeShared.Scaffolding;
using PropertyBinder;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using LorraLia.Shared;
using LorraLia.Shared.Modularity;
using LorraLia.Shared.Services;
using ReactiveUI;

namespace LorraLia.UI.Core.Services
{
    internal sealed partial class AuraListStateEvaluator : AuraModelBase<AuraEvaluatorProperties>, IAuraListStateEvaluator
    {
        /// <summary>
        /// The binder is static and shared by every instance, so its bindings are declared once in
        /// the static constructor.
        /// </summary>
        private static readonly Binder<AuraListStateEvaluator> Binder = new Binder<AuraListStateEvaluator>();

        static AuraListStateEvaluator()
        {
            // Count follows the number of items in Evaluators whenever that collection changes,
            // which is why Count has a private setter.
            Binder.Bind(x => x.Evaluators.Count).To(x => x.Count);
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(AuraListStateEvaluator));

        /// <summary>
        /// Source of truth for the evaluators, keyed by string.
        /// </summary>
        private readonly ISourceCache<IAuraEvaluator, string> evaluators;
        private readonly ISharedContext sharedContext;
        private bool isActive;
        private AuraEvaluatorOperationMode operationMode;
        private int count;
        private readonly ReadOnlyObservableCollection<IAuraEvaluator> evaluatorsKeeper;
        private readonly ReadOnlyObservableCollection<IAuraViewModel> evaluatedAuras;

        public bool IsActive
        {
            get => isActive;
            private set => RaiseAndSetIfChanged(ref isActive, value);
        }

        public int Count
        {
            get => count;
            private set => RaiseAndSetIfChanged(ref count, value);
        }

        public AuraEvaluatorOperationMode OperationMode
        {
            get => operationMode;
            set => RaiseAndSetIfChanged(ref operationMode, value);
        }

        /// <summary>
        /// If the cache already holds an evaluator under the same key, AddOrUpdate replaces it
        /// instead of adding a second one.
        /// </summary>
        public IAuraEvaluator Add(string id)
        {
            var item = new AuraEvaluator(this, id, sharedContext.AurasById);
            evaluators.AddOrUpdate(item);
            return item;
        }

        public void Remove(string id)
        {
            evaluators.RemoveKey(id);
        }

        public bool Contains(string id)
        {
            return evaluators.Lookup(id).HasValue;
        }

        public void Clear()
        {
            evaluators.Clear();
        }

        public ReadOnlyObservableCollection<IAuraEvaluator> Evaluators => evaluatorsKeeper;

        public ReadOnlyObservableCollection<IAuraViewModel> Auras => evaluatedAuras;

        protected override void VisitSave(AuraEvaluatorProperties data)
        {
            // Evaluators whose Aura is still null are skipped, so an id that matched no aura is
            // dropped on save; for example, three evaluators with one unresolved aura produce two
            // conditions.
            data.Conditions = evaluators.Items
                .Where(x => x.Aura != null)
                .Select(
                    x => new AuraStateDescriptor
                    {
                        AuraId = x.Id, 
                        IsActive = x.ExpectedIsActive,
                    })
                .ToArray();

            data.OperationMode = operationMode;
        }

        protected override void VisitLoad(AuraEvaluatorProperties data)
        {
            // Clearing first makes loading replace the current set instead of merging with it;
            // conditions that fail IsValid are skipped.
            Clear();
            data.Conditions.Where(x => x.IsValid)
                .ForEach(
                    x =>
                    {
                        // The expectation is set on the evaluator returned by Add, so it is
                        // already in the cache when the value changes.
                        this.Add(x.AuraId)
                            .ExpectedIsActive = x.IsActive;
                    });

            // Assigning through the property rather than the field raises change notification for
            // the restored mode.
            OperationMode = data.OperationMode;
        }

        /// <summary>
        /// Receives the old and new activity as a pair and takes the new value; the IsDebugEnabled
        /// checks avoid building the log strings when debug logging is off.
        /// </summary>
        private void OnIsActiveChanged((bool oldValue, bool newValue) pair)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"[{Context}] Changed activity from {pair.oldValue} to {pair.newValue}");
            }
            IsActive = pair.newValue;
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"[{Context}] Changed activity from {pair.oldValue} to {pair.newValue}");
            }
        }

        private sealed partial class AuraEvaluator : DisposableReactiveObject, IAuraEvaluator
        {
            private readonly AuraListStateEvaluator owner;
            /// <summary>
            /// Null stands for no expectation; it only matches an aura state that is also null.
            /// </summary>
            private bool? expectedIsActive;
            private bool isActive;
            private IAuraViewModel aura;

            public string Id { get; }

            public IAuraViewModel Aura
            {
                get => aura;
                private set => RaiseAndSetIfChanged(ref aura, value);
            }

            public bool IsActive
            {
                get => isActive;
                private set => RaiseAndSetIfChanged(ref isActive, value);
            }
            
            public bool? ExpectedIsActive
            {
                get => expectedIsActive;
                set => RaiseAndSetIfChanged(ref expectedIsActive, value);
            }

            public override string ToString()
            {
                return $"[{Id}] Routed IsActive: {isActive} ([{Aura?.FullPath}] Aura.IsActive: {aura?.IsActive}, expectedIsActive: {expectedIsActive})";
            }

            /// <summary>
            /// Aura follows whichever aura the cache change carries as its current value.
            /// </summary>
            private void RouteIsActive(Change<IAuraViewModel, string> mode)
            {
                Aura = mode.Current;
            }

            /// <summary>
            /// Example: expected true and aura true gives true, expected false and aura true gives
            /// false, and both null gives true.
            /// </summary>
            private void ProcessAuraStateChange((bool? expectedIsActive, bool? auraIsActive) pair)
            {
                var (expectedIsActive, newIsActive) = pair;
                IsActive = expectedIsActive == newIsActive;
            }
        }
    }
}
