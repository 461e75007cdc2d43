namespace LorraLia.Shared.Modularity;

/// <summary>
/// How the linked auras of an evaluator combine: all of them or any of them must match.
/// </summary>
public enum AuraEvaluatorOperationMode
{
    All,
    Any
}
