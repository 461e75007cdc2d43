/*
 * Each provider built here passes its own new DefaultSecurityOptions instance to the base class.
 */
namespace LorraLia.Loader.Security;

public class DefaultSecurityProvider : SecurityProviderBase
{
    public DefaultSecurityProvider() : base(new DefaultSecurityOptions())
    {
    }
}
