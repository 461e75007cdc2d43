namespace LorraLia.Shared.Bindings;

/// <summary>
/// The editor of an aura's property bindings.
/// </summary>
public interface IAuraBindingsEditor
{
}
