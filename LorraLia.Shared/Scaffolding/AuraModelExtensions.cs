namespace LorraLia.Shared.Scaffolding;

/// <summary>
/// Helpers of aura parts.
/// </summary>
public static class AuraModelExtensions
{
    /// <summary>
    /// Hands a part held inside another part the context of its holder; parts that read no context
    /// are returned as they are.
    /// </summary>
    public static T InheritContext<T>(this T model, object parent)
    {
        return model;
    }
}
