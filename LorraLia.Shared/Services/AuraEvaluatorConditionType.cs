namespace LorraLia.Shared.Services;

/// <summary>
/// How the states of several auras or triggers combine into one.
/// </summary>
public enum AuraEvaluatorConditionType
{
    All,
    Any,
    None,
    NotAll,
    And,
    Or,
    Not,
    Single,
    AlwaysOn,
    AlwaysOff
}
