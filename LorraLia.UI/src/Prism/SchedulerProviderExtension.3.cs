/*
 * Unity container extension whose constructor takes no arguments and does no work.
 */
using PoeShared.Modularity;
using Prism.Ioc;
using Unity;
using Unity.Extension;

namespace LorraLia.UI.Prism
{
    internal sealed partial class SchedulerProviderExtension : UnityContainerExtension
    {
        public SchedulerProviderExtension()
        {
        }
    }
}
