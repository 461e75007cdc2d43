using DynamicData;

namespace LorraLia.Shared;

/// <summary>
/// One group of an aura's actions (OnEnter, WhileActive or OnExit).
/// </summary>
public interface IComplexAuraAction : ISourceList<IAuraAction>
{
    void Execute();
}
