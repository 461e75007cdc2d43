/*
 * Builds a SecurityCheckBase, passing each instance a newly created SecurityProvider.
 */
namespace LorraLia.Loader.Security
{
    public class SecurityBootstrapper : SecurityCheckBase
    {
        public SecurityBootstrapper() : base(new SecurityProvider())
        {
        }
    }
}
