namespace LorraLia.Shared.Modularity;

/// <summary>
/// The operation mode older saves of the "Aura Is Active" trigger stored; read only to convert it.
/// </summary>
public enum AuraIsActiveOperationMode
{
    All,
    Any
}
