// Stand-in for Prism (the open-source MVVM library): the module manager. Run initializes every
// WhenAvailable module, LoadModule one module; both initialize a module's dependencies first.
// A module's type comes from its assembly-qualified name (or from its Ref assembly file), its
// instance from the Unity container; then RegisterTypes and OnInitialized run on it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Prism.Ioc;
using Unity;

namespace Prism.Modularity
{
    public interface IModuleManager
    {
        event EventHandler<LoadModuleCompletedEventArgs> LoadModuleCompleted;

        void Run();

        void LoadModule(string moduleName);
    }

    public class ModuleManager : IModuleManager
    {
        private readonly IModuleCatalog moduleCatalog;
        private readonly IUnityContainer container;
        private readonly UnityContainerAdapter containerAdapter;
        private readonly object gate = new object();

        public ModuleManager(IModuleCatalog moduleCatalog, IUnityContainer container)
        {
            this.moduleCatalog = moduleCatalog;
            this.container = container;
            containerAdapter = new UnityContainerAdapter(container);
        }

        public event EventHandler<LoadModuleCompletedEventArgs> LoadModuleCompleted;

        public void Run()
        {
            moduleCatalog.Initialize();
            Initialize(moduleCatalog.Modules.Where(x => x.InitializationMode == InitializationMode.WhenAvailable));
        }

        public void LoadModule(string moduleName)
        {
            var module = moduleCatalog.Modules.FirstOrDefault(x => x.ModuleName == moduleName)
                         ?? throw new ModuleTypeLoadingException($"Module {moduleName} is not in the catalog");
            Initialize(new[] { module });
        }

        private void Initialize(IEnumerable<IModuleInfo> modules)
        {
            // Loads may come from several threads at once and share dependencies.
            lock (gate)
            {
                foreach (var moduleInfo in moduleCatalog.CompleteListWithDependencies(modules).Where(x => x.State == ModuleState.NotStarted).ToArray())
                {
                    try
                    {
                        InitializeModule(moduleInfo);
                    }
                    catch (Exception e)
                    {
                        moduleInfo.State = ModuleState.NotStarted;
                        LoadModuleCompleted?.Invoke(this, new LoadModuleCompletedEventArgs(moduleInfo, e));
                        throw;
                    }

                    LoadModuleCompleted?.Invoke(this, new LoadModuleCompletedEventArgs(moduleInfo, null));
                }
            }
        }

        private void InitializeModule(IModuleInfo moduleInfo)
        {
            moduleInfo.State = ModuleState.Initializing;
            var moduleType = Type.GetType(moduleInfo.ModuleType)
                             ?? (File.Exists(moduleInfo.Ref) ? Assembly.LoadFrom(moduleInfo.Ref).GetType(moduleInfo.ModuleType.Split(',')[0].Trim()) : null)
                             ?? throw new ModuleTypeLoadingException($"Type {moduleInfo.ModuleType} of module {moduleInfo.ModuleName} was not found");
            var module = (IModule)container.Resolve(moduleType);
            module.RegisterTypes(containerAdapter);
            module.OnInitialized(containerAdapter);
            moduleInfo.State = ModuleState.Initialized;
        }
    }
}
