using PoeShared.Modularity;
using PoeShared.Scaffolding;
using Unity;
using Unity.Extension;

namespace LorraLia.UI.Prism
{
    internal sealed partial class SchedulerProviderExtension : UnityContainerExtension
    {
    }
}
