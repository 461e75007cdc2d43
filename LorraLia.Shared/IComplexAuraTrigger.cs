using DynamicData;

namespace LorraLia.Shared;

/// <summary>
/// The triggers of an aura.
/// </summary>
public interface IComplexAuraTrigger : ISourceList<IAuraTrigger>
{
}
