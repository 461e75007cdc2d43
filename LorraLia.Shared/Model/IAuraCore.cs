namespace LorraLia.Shared.Model;

/// <summary>
/// A core of an aura: the part that shows what the aura does, such as its overlay.
/// </summary>
public interface IAuraCore : IAuraModel
{
    string Name { get; }
}
