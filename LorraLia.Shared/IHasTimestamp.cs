namespace LorraLia.Shared;

/// <summary>
/// Settings that carry when they were created or changed.
/// </summary>
public interface IHasTimestamp
{
}
