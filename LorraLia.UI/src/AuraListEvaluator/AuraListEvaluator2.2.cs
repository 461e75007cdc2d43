/*
 * Wraps one aura state in a single AuraEvaluator and exposes it as a one-item evaluator list. The
 * constructor validates the state, creates the evaluator with this object's context and the
 * "Trggr" scheduler, and ties the evaluator's lifetime to Anchors. It re-raises each
 * ExpectedIsActive change as a change of Properties, whose snapshot copies the stored state with
 * IsActive taken from the evaluator.
 */
using System.Reactive.Concurrency;
using DynamicData;
using LorraLia.Shared;
using LorraLia.Shared.Modularity;
using LorraLia.Shared.Scaffolding;
using LorraLia.Shared.Services;
using LorraLia.UI.Core.Services;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PropertyBinder;
using System.Reactive.Linq;
using System;
using DynamicData.Binding;
using PoeShared.ViewModels;
using Unity;
using System.Reactive.Disposables;
using System.Reflection;
using PoeShared.Native;
using PoeShared.Prism;
using System.Linq.Expressions;
namespace LorraLia.UI.AuraListEvaluator {
    internal sealed class AuraListEvaluator2 : AuraListEvaluatorBase {
        private static readonly Binder<AuraListEvaluator2> Binder = new();
        private readonly AuraStateDescriptor auraState;
        private readonly SourceListEx<IAuraEvaluator> evaluators = new();
        public AuraListEvaluator2(
            AuraDependencies auraDependencies,
            AuraStateDescriptor auraState,
            [Dependency("Trggr")] IScheduler scheduler) {
            // Log is created first because the evaluator below receives it; the suffix lambda
            // reads AuraId each time a message is written.
            Log = GetType().PrepareLogger().WithSuffix(() => $"[AuraId {auraState.AuraId}");
            this.auraState = auraState;
            // Validation runs before any evaluator or binding exists, so an invalid state throws
            // with nothing subscribed.
            if (!auraState.IsValid) {
                throw new ArgumentException($"Invalid state: {auraState}");
            }
            Evaluator = new AuraEvaluator(Log, auraState, auraDependencies, scheduler)
                .InheritContext(this)
                .AddTo(Anchors);
            Binder.Attach(this).AddTo(Anchors);
            // The list holds only this evaluator, since no other code here adds or removes items.
            evaluators.Add(Evaluator);
            // Properties is derived from the evaluator's ExpectedIsActive, so its change is raised
            // whenever ExpectedIsActive changes and bound views re-read the snapshot.
            Evaluator.WhenAnyProperty(x => x.ExpectedIsActive).Subscribe(_ => RaisePropertyChanged(nameof(Properties))).AddTo(Anchors);
        }
        private IFluentLog Log { get; }
        public AuraEvaluator Evaluator { get; }
        public override IObservableList<IAuraEvaluator> Evaluators => evaluators;
        protected override AuraStateDescriptor CreateStateDescriptor() {
            // Only IsActive differs: with ExpectedIsActive true, the copy has IsActive true and
            // every other member from the constructor's state.
            return auraState with {
                AuraId = auraState.AuraId,
                IsActive = Evaluator.ExpectedIsActive
            };
        }
        public override string ToString() {
            return $"{Evaluator}";
        }
    }
}
