// Stand-in for the maker's PoeShared.Wpf library (not served by any registry): the aura list
// selector's files import these two namespaces but call none of their members.
namespace PoeShared.Wpf.Commands
{
    internal static class NamespaceMarker
    {
    }
}

namespace PoeShared.Wpf.Scaffolding
{
    internal static class NamespaceMarker
    {
    }
}
