namespace LorraLia.Shared.ViewModels;

/// <summary>
/// The editor of an aura list evaluator, where the user picks the linked auras.
/// </summary>
public interface IAuraListStateEvaluatorEditor
{
}
