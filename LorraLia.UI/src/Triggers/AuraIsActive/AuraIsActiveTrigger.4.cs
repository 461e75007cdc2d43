/*
 * Provides a trigger that is on when its linked auras are in trigger state, as judged by an
 * injected list evaluator. A static binder recomputes TriggerValue from the evaluator, while load
 * and save move the evaluator's properties to and from the stored model.
 */
using System;
using System.Linq;
using LorraLia.Shared;
using LorraLia.Shared.Modularity;
using LorraLia.Shared.Scaffolding;
using LorraLia.Shared.Services;
using JetBrains.Annotations;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PropertyBinder;
using PropertyChanged;

namespace LorraLia.UI.Triggers.AuraIsActive;

internal sealed class AuraIsActiveTrigger : AuraTriggerBase<AuraIsActiveTriggerProperties>, IHasLinkedAuras
{
    [NotNull] private static readonly IFluentLog Log = typeof(AuraIsActiveTrigger).PrepareLogger();
    [NotNull] private static readonly Binder<AuraIsActiveTrigger> BinderToProperty = new();

    static AuraIsActiveTrigger()
    {
        // This is one shared binding expression, attached to each instance in the constructor.
        // With zero linked auras the trigger stays false even if IsActive is true.
        BinderToProperty.Bind(x => x.LinkedAuras.Count > 0 && x.LinkedAuras.IsActive).To(x => x.TriggerValue);
    }

    public AuraIsActiveTrigger(
        [NotNull] IAuraListStateEvaluator linkedAuras)
    {
        LinkedAuras = linkedAuras.WithContext(this).AddTo(Anchors);
        RaisePropertiesWhen(linkedAuras);
        BinderToProperty.Attach(this).AddTo(Anchors);
    }
    
    public IAuraListStateEvaluator LinkedAuras { get; }

    public override string TriggerName { get; } = "Aura Is Active";
    public override string TriggerDescription { get; } = "Activates when one or more linked Auras are in trigger state (matching conditions, visible etc.)";

    protected override void VisitLoad(AuraIsActiveTriggerProperties model)
    {
        base.VisitLoad(model);
        // Evaluator properties are rebuilt from the stored properties together with the older
        // AuraIds list and the mapped operation mode.
        LinkedAuras.Properties = AuraEvaluatorProperties.FromObsoleteAuraIds(model.EvaluatorProperties, model.AuraIds, GetOperationMode(model.OperationMode));
    }

    protected override void VisitSave(AuraIsActiveTriggerProperties dto)
    {
        base.VisitSave(dto);
        // Only the evaluator properties are written back, and AuraIds is not set here.
        dto.EvaluatorProperties = LinkedAuras.Properties;
    }

    /// <summary>
    /// All maps to All and Any maps to Any, and any other value throws ArgumentOutOfRangeException
    /// during load.
    /// </summary>
    private static AuraEvaluatorOperationMode GetOperationMode(AuraIsActiveOperationMode mode)
    {
        return mode switch
        {
            AuraIsActiveOperationMode.All => AuraEvaluatorOperationMode.All,
            AuraIsActiveOperationMode.Any => AuraEvaluatorOperationMode.Any,
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, $"Unknown {nameof(AuraIsActiveOperationMode)} value")
        };
    }

    public override string ToString() => base.ToString() + $" Linked: {LinkedAuras.Auras.Select(x => x.Id).DumpToString()}";
}
