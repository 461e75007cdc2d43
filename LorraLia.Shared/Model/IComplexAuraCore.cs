using DynamicData;

namespace LorraLia.Shared.Model;

/// <summary>
/// The cores of an aura.
/// </summary>
public interface IComplexAuraCore : ISourceList<IAuraCore>
{
}
