/*
 * Builds a loader whose base class receives a freshly created SecurityPolicy.
 */
using LorraLia.Loader.Security;


namespace LorraLia.Loader.Security
{
    public class SecurityLoader : SecurityLoaderBase
    {
        public SecurityLoader()
            : base(new SecurityPolicy())
        {
        }
    }
}
