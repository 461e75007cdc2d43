namespace LorraLia.Shared.Scaffolding;

/// <summary>
/// Helpers of aura parts.
/// </summary>
public static class AuraModelExtensions
{
    /// <summary>
    /// Hands a part held inside another part the context of its holder. No built part reads a
    /// context yet, so the part is returned as it is.
    /// </summary>
    public static T InheritContext<T>(this T model, object parent)
    {
        return model;
    }
}
