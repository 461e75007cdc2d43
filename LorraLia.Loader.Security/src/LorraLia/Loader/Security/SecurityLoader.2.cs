/*
 * Lets the security loader be built without arguments.
 */
using LorraLia.Loader;

namespace LorraLia.Loader.Security
{
    public class SecurityLoader : SecurityLoaderBase
    {
        /// <summary>
        /// Each instance hands its base its own new SecurityContext.
        /// </summary>
        public SecurityLoader()
            : base(new SecurityContext())
        {
        }
    }
}
