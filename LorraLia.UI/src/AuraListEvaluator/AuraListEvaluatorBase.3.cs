/*
 * Provides the shared base for aura list evaluators. Derived classes supply the evaluator list and
 * build the state snapshot. The base exposes that snapshot as Properties, along with
 * HasCyclicReferences and Context, which raise change notifications.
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
using DynamicData.Binding;
using PoeShared.ViewModels;
using Unity;
using System.Reactive.Disposables;
using PoeShared.Native;
using PoeShared.Prism;
namespace LorraLia.UI.AuraListEvaluator {
    internal abstract class AuraListEvaluatorBase : DisposableReactiveObject, ICanSetContext, IAuraListEvaluator {
        private bool hasCyclicReferences;
        private bool? isActive;
        private IAuraContext context;
        public abstract IObservableList<IAuraEvaluator> Evaluators { get; }
        protected AuraListEvaluatorBase() {
            // The lambda delays reading the abstract Evaluators until AddDisposableResources
            // invokes it, and the null check covers an Evaluators that returns null.
            AddDisposableResources(() => Evaluators?.Items);
        }
        /// <summary>
        /// Built anew on every read, so each caller gets a fresh snapshot rather than a cached one.
        /// </summary>
        public AuraStateDescriptor Properties => CreateStateDescriptor();
        protected abstract AuraStateDescriptor CreateStateDescriptor();
        public bool HasCyclicReferences {
            get => hasCyclicReferences;
            protected set {
                // The notification is raised only on an actual change, and Context below applies
                // the same rule through Equals.
                if (hasCyclicReferences == value)
                    return;
                hasCyclicReferences = value;
                RaisePropertyChanged(nameof(HasCyclicReferences));
            }
        }
        public bool? IsActive => isActive;
        public IAuraContext Context {
            get => context;
            set {
                if (Equals(context, value))
                    return;
                context = value;
                RaisePropertyChanged(nameof(Context));
            }
        }
    }
}
