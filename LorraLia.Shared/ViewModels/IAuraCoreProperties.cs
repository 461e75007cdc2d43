namespace LorraLia.Shared.ViewModels;

/// <summary>
/// The settings of an aura core.
/// </summary>
public interface IAuraCoreProperties : IAuraProperties
{
}
