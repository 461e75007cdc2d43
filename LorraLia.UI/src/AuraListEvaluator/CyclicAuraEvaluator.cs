/*
 * Tracks a single aura by its id: it holds the resolved aura view model, the evaluation context,
 * whether the aura is caught in a cycle of linked auras, and its actual and expected activity.
 * Setters raise property-change notifications only when the value really changes.
 * FindCyclicReferences and GetLinkedAuraIds walk trigger-linked aura ids through the workspace to
 * find cycles. ObserveIsActive feeds each IsActive value of a resolved aura into
 * HandleAuraIsActive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Kernel;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Services;
using PoeShared.Logging;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PropertyBinder;
using ReactiveUI;

namespace LorraLia.UI.AuraListEvaluator;

internal sealed partial class CyclicAuraEvaluator : DisposableReactiveObject, IAuraEvaluator
{
    /// <summary>
    /// Static, so every evaluator instance shares this one binder.
    /// </summary>
    private static readonly Binder<CyclicAuraEvaluator> Binder = new Binder<CyclicAuraEvaluator>();
    
    private readonly IEyeAuraWorkspace auraTreeViewModelSource;
    private readonly IFluentLog log;
    private readonly string auraId;
    
    private IAuraViewModel aura;
    private IAuraViewModel[] cyclicReference;
    /// <summary>
    /// A null value in these nullable flags means the state has not been determined yet.
    /// </summary>
    private bool? isCyclicReference;
    private bool? isActive;
    private bool? expectedIsActive;
    private IAuraContext context;

    private IFluentLog Log => log;
    
    /// <inheritdoc />
    public string AuraId => auraId;

    public IAuraViewModel Aura
    {
        get => aura;
        private set
        {
            // Re-assigning the same instance returns early, so subscribers get no redundant
            // PropertyChanged.
            if (Equals(aura, value))
            {
                return;
            }

            aura = value;
            RaisePropertyChanged();
        }
    }

    public IAuraViewModel[] CyclicReferences => cyclicReference;

    public bool? IsCyclicReference
    {
        get => isCyclicReference;
        private set
        {
            if (Equals(IsCyclicReference, value))
            {
                return;
            }

            isCyclicReference = value;
            RaisePropertyChanged();
        }
    }

    public bool? IsActive => isActive;
    
    public bool? ExpectedIsActive => expectedIsActive;

    public IAuraContext Context
    {
        get => context;
        set
        {
            if (Equals(context, value))
            {
                return;
            }
            context = value;
            RaisePropertyChanged();
        }
    }

    public override string ToString()
    {
        var currentAura = Aura;
        if (currentAura == null)
        {
            // Before resolution only the id is known, so no activity marker or path is shown.
            return $"Aura {AuraId} (not resolved), Expected={ExpectedIsActive}";
        }

        var chainActive = IsActive;
        // For example, IsActive true gives "[+]", false gives "[-]" and null gives "???". A null
        // FullPath prints "doesn't have".
        return $"Aura {currentAura} {(chainActive != null ? chainActive.Value ? "[+]" : "[-]" : "???")} {currentAura.FullPath ?? "doesn't have"} (IsActive={currentAura.IsActive}, Expected={ExpectedIsActive})";
    }

    /// <summary>
    /// Returns null when there is no context, when the view model is not a tree aura, or when the
    /// context's aura id is not among the linked auras. Otherwise it returns every linked aura as
    /// the cycle.
    /// </summary>
    private static IAuraViewModel[] FindCyclicReferences(IEyeAuraWorkspace workspace, IAuraContext auraContext, IAuraViewModel auraViewModel)
    {
        if (auraContext == null || auraViewModel is not IAuraTreeAura treeAura)
        {
            return null;
        }

        // Asks the workspace for the auras matching the ids that GetLinkedAuraIds yields, seeded
        // with this aura.
        var linkedAuras = workspace.GetAurasByTags(GetLinkedAuraIds, new[] { treeAura });
        if (!linkedAuras.Any(x => x.Id == auraContext.Id))
        {
            return null;
        }

        // OfType drops any result that is not an IAuraViewModel.
        return linkedAuras.OfType<IAuraViewModel>().ToArray();
    }

    /// <summary>
    /// Returns an empty set when the aura has no model. Ids from several triggers are concatenated,
    /// and duplicates are not removed.
    /// </summary>
    private static IEnumerable<string> GetLinkedAuraIds(IAuraTreeAura treeAura)
    {
        var model = treeAura.Model;
        if (model == null)
        {
            return Array.Empty<string>();
        }

        return model.Triggers.Items
            .OfType<IHasLinkedAuras>()
            .SelectMany(x => x.LinkedAuras.AurasById.Keys)
            .ToArray();
    }

    /// <summary>
    /// WhenAnyValue emits the current IsActive first and then each change. The side effect runs
    /// only while the result is subscribed.
    /// </summary>
    private IObservable<bool?> ObserveIsActive(IAuraViewModel auraViewModel)
    {
        return auraViewModel
            .WhenAnyValue(x => x.IsActive)
            .Do(HandleAuraIsActive);
    }

    /// <summary>
    /// A null argument is accepted and clears Aura.
    /// </summary>
    private void UpdateAura(IAuraViewModel auraViewModel)
    {
        if (auraViewModel == null)
        {
            Log.Debug(() => "Aura is not resolved");
        }
        else
        {
            Log.Debug(() => $"Aura is resolved: {auraViewModel}");
        }

        Aura = auraViewModel;
        Log.Debug(() => $"Aura is set to {auraViewModel}");
    }
}
