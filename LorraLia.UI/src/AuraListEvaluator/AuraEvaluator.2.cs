/*
 * Holds the evaluation state for one aura id: the resolved aura view model, its active flag, an
 * expected active flag and an evaluation context, raising change notifications only when a value
 * actually changes. Cyclic references are found by asking the dependency graph for auras reachable
 * through trigger links from the current aura. That chain counts only when it includes the
 * context's own id. WhenAuraIsActive turns the aura's IsActive into a stream with a side-effect
 * callback, and SetAura logs and replaces the aura.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Reflection;
using System.Windows;
using DynamicData;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.Shared.Services;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Services;
using JetBrains.Annotations;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PropertyBinder;
using ReactiveUI;

#nullable enable

namespace LorraLia.UI.AuraListEvaluator
{
    internal sealed partial class AuraEvaluator : DisposableReactiveObject, IAuraEvaluator
    {
        private static readonly Binder<AuraEvaluator> Binder = new();

        private readonly AuraDependencies auraDependencies;
        private readonly IFluentLog log;
        private readonly string auraId;
        private IAuraViewModel? aura;
        private IAuraViewModel[]? cyclicReferences;
        private bool? isCyclicReference;
        /// <summary>
        /// Null means the state is not set yet; ToString reports that case separately from true and
        /// false.
        /// </summary>
        private bool? isActive;
        private bool? expectedIsActive;
        private IAuraContext? context;

        private IFluentLog Log => log;

        public string AuraId => auraId;

        public IAuraViewModel? Aura
        {
            get => aura;
            private set
            {
                // Skipping identical values keeps PropertyChanged from firing when the same aura
                // is assigned again.
                if (Equals(aura, value))
                {
                    return;
                }
                aura = value;
                RaisePropertyChanged(nameof(Aura));
            }
        }

        public IAuraViewModel[]? CyclicReferences => cyclicReferences;

        public bool? IsCyclicReference => isCyclicReference;

        public bool? IsActive
        {
            get => isActive;
            private set
            {
                if (Equals(IsActive, value))
                {
                    return;
                }
                isActive = value;
                RaisePropertyChanged(nameof(IsActive));
            }
        }

        public bool? ExpectedIsActive => expectedIsActive;

        public IAuraContext? Context
        {
            get => context;
            set
            {
                if (Equals(context, value))
                {
                    return;
                }
                context = value;
                RaisePropertyChanged(nameof(Context));
            }
        }

        public override string ToString()
        {
            var aura = Aura;
            if (aura == null)
            {
                return $"AuraEvaluator {AuraId}, ExpectedIsActive: {ExpectedIsActive}";
            }
            var isActive = IsActive;
            // Maps the three states of the nullable flag to distinct text, so a missing value is
            // never printed as false.
            var isActiveMarker = isActive.HasValue ? isActive.Value ? "Aura.IsActive is TRUE" : "Aura.IsActive is false" : "Aura.IsActive is not set";
            return $"AuraEvaluator {aura} {isActiveMarker} {aura.FullPath}, IsActive: {aura.IsActive}, ExpectedIsActive: {ExpectedIsActive}";
        }

        [CanBeNull]
        private static IAuraViewModel[]? GetCyclicReferences(
            AuraDependencies dependencies,
            [NotNull] IAuraContext context,
            [CanBeNull] IAuraViewModel aura)
        {
            // A null context leaves nothing to compare against, so no cyclic references are
            // reported.
            if (context == null)
            {
                return null;
            }

            // Only concrete AuraViewModel instances can be walked. A null aura or another
            // implementation yields null.
            if (aura is not AuraViewModel currentAura)
            {
                return null;
            }

            // GetLinkedAuraIds supplies the linked ids for each aura that sxblhcfkug visits,
            // starting from currentAura.
            var result = dependencies.sxblhcfkug(GetLinkedAuraIds, currentAura);
            // A cycle exists only if the context's id appears among the results. For example,
            // context "A" with results containing an aura whose Id is "A" returns the array.
            if (!result.Any(x => x.Id == context.Id))
            {
                return null;
            }
            return result.OfType<IAuraViewModel>().ToArray();
        }

        private static IEnumerable<string> GetLinkedAuraIds(AuraViewModel aura)
        {
            // Models without IEyeAuraModel have no triggers to follow, so they contribute no
            // links.
            if (aura.Model is not IEyeAuraModel auraModel)
            {
                return Array.Empty<string>();
            }
            // Only triggers implementing IHasLinkedAuras contribute. Ids from all of them are
            // flattened into one array, and duplicates are kept.
            return auraModel.Triggers.Items.OfType<IHasLinkedAuras>().SelectMany(x => x.LinkedAuras.AurasById.Keys)
                .ToArray();
        }

        private IObservable<bool?> WhenAuraIsActive([NotNull] IAuraViewModel aura)
        {
            // WhenAnyValue emits the current value and then each change. Do runs bdddbbeuwi on
            // every value without altering the stream.
            return aura.WhenAnyValue(x => x.IsActive).Do(bdddbbeuwi);
        }

        private void SetAura(IAuraViewModel aura)
        {
            // A null aura is still assigned below; this branch only changes the log message.
            if (aura == null)
            {
                Log.Debug(() => "Reference aura is not set");
            }
            else
            {
                Log.Debug(() => $"Different reference Aura {aura} received, overriding my Aura");
            }
            Aura = aura;
            Log.Debug(() => $"Aura Set, now =>> {this}");
        }
    }
}
