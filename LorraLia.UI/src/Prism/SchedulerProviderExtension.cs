/*
 * Adds a factory so that each IReadOnlySchedulerProvider request resolves to
 * ISchedulerProvider.GetOrAdd("ReadOnly").
 */
using PoeShared;
using PoeShared.Modularity;
using Unity;
using Unity.Extension;

namespace LorraLia.UI.Prism
{
    internal sealed class SchedulerProviderExtension : UnityContainerExtension
    {
        protected override void Initialize()
        {
            Container.RegisterFactory<IReadOnlySchedulerProvider>(
                x => x.Resolve<ISchedulerProvider>().GetOrAdd("ReadOnly"));
        }
    }
}
