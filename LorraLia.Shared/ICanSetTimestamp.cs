namespace LorraLia.Shared;

/// <summary>
/// Settings whose time stamps may be set.
/// </summary>
public interface ICanSetTimestamp
{
}
