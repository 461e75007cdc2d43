/*
 * Gives SecureLoaderBase a parameterless constructor by passing it a newly constructed
 * LoaderSecurityOptions.
 */
namespace LorraLia.Loader.Security
{
    public class DefaultSecureLoader : SecureLoaderBase
    {
        /// <summary>
        /// Each loader gets its own options object rather than a shared one.
        /// </summary>
        public DefaultSecureLoader() : base(new LoaderSecurityOptions())
        {
        }
    }
}
