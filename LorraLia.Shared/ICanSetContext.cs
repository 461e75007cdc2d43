namespace LorraLia.Shared;

/// <summary>
/// A part that is given the shared context of the workspace it lives in.
/// </summary>
public interface ICanSetContext
{
}
