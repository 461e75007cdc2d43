namespace LorraLia.Shared.Model;

/// <summary>
/// What an aura's parts may ask of the aura that owns them.
/// </summary>
public interface IAuraModelController
{
}
