/*
 * Wraps another Prism module catalog so that every member call runs inside one named lock, which
 * serialises access from several threads. Each query copies its result into an array while the
 * lock is held. Callers therefore enumerate a fixed snapshot, not a lazy sequence that would run
 * only after the lock is released.
 */
using System.Collections.Generic;
using System.Linq;
using PoeShared.Services;
using Prism.Modularity;

namespace LorraLia.UI.Prism.Modularity
{
    internal sealed class LockedModuleCatalog : IModuleCatalog
    {
        private readonly IModuleCatalog catalog;
        private readonly NamedLock moduleCatalogLock = new NamedLock("PrismModuleCatalogSynchronizationDecorator");

        public LockedModuleCatalog(IModuleCatalog catalog)
        {
            this.catalog = catalog;
        }

        public IEnumerable<IModuleInfo> GetDependentModules(IModuleInfo moduleInfo)
        {
            using(moduleCatalogLock.Enter())
            {
                return catalog.GetDependentModules(moduleInfo).ToArray();
            }
        }

        public IEnumerable<IModuleInfo> CompleteListWithDependencies(IEnumerable<IModuleInfo> modules)
        {
            using(moduleCatalogLock.Enter())
            {
                // The input sequence is materialised first, so it is enumerated once and inside
                // the lock.
                var modulesArr = modules.ToArray();
                return catalog.CompleteListWithDependencies(modulesArr).ToArray();
            }
        }

        public void Initialize()
        {
            using(moduleCatalogLock.Enter())
            {
                catalog.Initialize();
            }
        }

        public IModuleCatalog AddModule(IModuleInfo moduleInfo)
        {
            using(moduleCatalogLock.Enter())
            {
                catalog.AddModule(moduleInfo);
                // Returns the wrapper rather than the inner catalog, so chained AddModule calls
                // also go through the lock.
                return this;
            }
        }

        public IEnumerable<IModuleInfo> Modules
        {
            get
            {
                using(moduleCatalogLock.Enter())
                {
                    return catalog.Modules.ToArray();
                }
            }
        }
    }
}
