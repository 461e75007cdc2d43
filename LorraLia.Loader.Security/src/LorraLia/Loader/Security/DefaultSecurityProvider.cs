/*
 * Supplies a security provider whose policy comes from SecurityPolicy's parameterless constructor.
 */
namespace LorraLia.Loader.Security;
public class DefaultSecurityProvider : SecurityProviderBase
{
    /// <summary>
    /// Each instance gets its own new policy object.
    /// </summary>
    public DefaultSecurityProvider() : base(new SecurityPolicy())
    {
    }
}
