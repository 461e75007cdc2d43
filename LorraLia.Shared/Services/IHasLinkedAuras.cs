namespace LorraLia.Shared.Services;

/// <summary>
/// A part that links other auras through an aura list evaluator.
/// </summary>
public interface IHasLinkedAuras
{
    IAuraListStateEvaluator LinkedAuras { get; }
}
