/*
 * Holds the state of one aura, known by its id: the aura view model now assigned to it, its active
 * and expected-active flags, the context it runs under and any cyclic references. Replacing the
 * aura or the cyclic-reference array raises a property-change notification. A static helper finds
 * a cycle by resolving the auras linked from the aura's triggers and checking whether the
 * context's own id is among them. Active-state changes are observed through ReactiveUI and passed
 * to OnAuraIsActiveChanged.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Linq;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Services;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using ReactiveUI;

namespace LorraLia.UI.AuraListEvaluator;

internal sealed partial class AuraEvaluator : DisposableReactiveObject, IAuraEvaluator, ICanSetContext
{
    private static readonly PropertyBinder.Binder<AuraEvaluator> Binder;
    private readonly SharedContextService sharedContextService;
    private readonly IFluentLog log;
    private readonly string auraId;
    private IAuraViewModel aura;
    private IAuraViewModel[] cyclicReferences;
    private bool? isCyclicReference;
    private bool? isActive;
    private bool? expectedIsActive;
    private IAuraContext context;
    private IFluentLog Log => log;
    public string AuraId => auraId;
    public IAuraViewModel Aura
    {
        get => aura;
        private set
        {
            if (Equals(aura, value))
            {
                return;
            }

            aura = value;
            RaisePropertyChanged(nameof(Aura));
        }
    }
    public IAuraViewModel[] CyclicReferences
    {
        get => cyclicReferences;
        private set
        {
            // Array Equals compares references, so a new array with the same items still raises a
            // notification.
            if (Equals(CyclicReferences, value))
            {
                return;
            }
            cyclicReferences = value;
            RaisePropertyChanged(nameof(CyclicReferences));
        }
    }
    public bool? IsCyclicReference => isCyclicReference;
    public bool? IsActive => isActive;
    public bool? ExpectedIsActive => expectedIsActive;
    public IAuraContext Context => context;


    public override string ToString()
    {
        var expectedState = ExpectedIsActive;
        var actualAura = Aura;
        return $"[Evaluator: {AuraId}] Active: {expectedState}, Actual: {actualAura}(Active: {actualAura?.IsActive}@{actualAura?.FullPath ?? "NoPath"})";
    }

    private static IAuraViewModel[] FindCyclicReferences(SharedContextService sharedContextService, IAuraContext context, IAuraViewModel auraViewModel)
    {
        var currentContext = context;
        if (currentContext == null)
        {
            // Null, not an empty array, means "no cycle", so callers must check for null.
            return null;
        }
        if (auraViewModel is not AuraItemViewModel auraItem)
        {
            return null;
        }
        // Gathers the linked-aura ids from every trigger that implements IHasLinkedAuras; a null
        // Model yields no ids.
        var linkedAuras = sharedContextService.ResolveLinkedAuras(x => x.Model?.Triggers.Items.OfType<IHasLinkedAuras>().SelectMany(y => y.LinkedAuras.AurasById.Keys).ToArray() ?? Array.Empty<string>(), auraItem);
        // For example, with context id "A", a cycle is reported only if "A" is among the resolved
        // linked auras.
        if (!linkedAuras.Any(x => x.Id == currentContext.Id))
        {
            return null;
        }

        return linkedAuras.OfType<IAuraViewModel>().ToArray();
    }

    private IObservable<bool?> WhenAuraIsActiveChanged(IAuraViewModel auraViewModel)
    {
        var compileExpression = (Expression<Func<IAuraViewModel, bool?>>)(x => x.IsActive);
        // Do attaches the handler lazily, so nothing runs until the returned observable is
        // subscribed; WhenAnyValue then emits the current value first.
        return auraViewModel.WhenAnyValue<IAuraViewModel, bool?>(compileExpression).Do(OnAuraIsActiveChanged);
    }

    private void AssignAura(IAuraViewModel auraViewModel)
    {
        if (auraViewModel == null)
        {
            Log.Debug(() => "[AuraListEvaluator] Null Aura - setting one for the first time");
        }
        else
        {
            Log.Debug(() => $"[AuraListEvaluator] Assigning new Aura: {auraViewModel}");
        }

        // Null is assigned as well, which clears a previous aura and raises a change.
        Aura = auraViewModel;
        Log.Debug(() => $"[AuraListEvaluator] New content: {auraViewModel}");
    }
}
