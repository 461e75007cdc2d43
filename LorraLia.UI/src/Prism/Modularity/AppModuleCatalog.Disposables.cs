/*
 * Detaches the assembly-resolving handler the constructor attached; runs when the catalog is
 * disposed.
 */
namespace LorraLia.UI.Prism.Modularity
{
    internal sealed partial class AppModuleCatalog
    {
        private void UnsubscribeEventHandlers()
        {
            System.Runtime.Loader.AssemblyLoadContext.Default.Resolving -= ResolveAssembliesFromAppSubfolders;
        }
    }
}
