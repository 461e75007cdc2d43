namespace LorraLia.Loader.Security
{
    // The bases and options of DefaultSecureLoader, DefaultSecurityProvider, SecurityBootstrapper
    // and SecurityLoader: each base keeps what its derived class hands it.

    public class LoaderSecurityOptions
    {
    }

    public abstract class SecureLoaderBase
    {
        protected readonly LoaderSecurityOptions Options;

        protected SecureLoaderBase(LoaderSecurityOptions options)
        {
            Options = options;
        }
    }

    public class SecurityPolicy
    {
    }

    public abstract class SecurityProviderBase
    {
        protected readonly SecurityPolicy Policy;

        protected SecurityProviderBase(SecurityPolicy policy)
        {
            Policy = policy;
        }
    }

    public abstract class SecurityLoaderBase
    {
        protected readonly SecurityPolicy Policy;

        protected SecurityLoaderBase(SecurityPolicy policy)
        {
            Policy = policy;
        }
    }

    public class SecurityProvider
    {
    }

    public abstract class SecurityCheckBase
    {
        protected readonly SecurityProvider Provider;

        protected SecurityCheckBase(SecurityProvider provider)
        {
            Provider = provider;
        }
    }
}
