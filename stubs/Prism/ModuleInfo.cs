// Stand-in for Prism (the open-source MVVM library): the module contracts and the catalog entry
// (name, type, assembly file, dependencies, mode, state) that the catalogs and modules use.
using System;
using System.Collections.ObjectModel;

namespace Prism.Modularity
{
    public interface IModule
    {
        void RegisterTypes(Prism.Ioc.IContainerRegistry containerRegistry);

        void OnInitialized(Prism.Ioc.IContainerProvider containerProvider);
    }

    public enum InitializationMode
    {
        WhenAvailable,
        OnDemand
    }

    public enum ModuleState
    {
        NotStarted,
        Initializing,
        Initialized
    }

    public interface IModuleInfo
    {
        string ModuleName { get; }

        /// <summary>Assembly-qualified name of the module's type.</summary>
        string ModuleType { get; }

        /// <summary>Path of the assembly file that holds the module type, if any.</summary>
        string Ref { get; }

        Collection<string> DependsOn { get; }

        InitializationMode InitializationMode { get; }

        ModuleState State { get; set; }
    }

    public class ModuleInfo : IModuleInfo
    {
        public string ModuleName { get; set; }

        public string ModuleType { get; set; }

        public string Ref { get; set; }

        public Collection<string> DependsOn { get; set; } = new Collection<string>();

        public InitializationMode InitializationMode { get; set; }

        public ModuleState State { get; set; }
    }

    /// <summary>Names a module that the attributed module depends on.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ModuleDependencyAttribute : Attribute
    {
        public ModuleDependencyAttribute(string moduleName)
        {
            ModuleName = moduleName;
        }

        public string ModuleName { get; }
    }

    public class ModuleTypeLoadingException : Exception
    {
        public ModuleTypeLoadingException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    public class LoadModuleCompletedEventArgs : EventArgs
    {
        public LoadModuleCompletedEventArgs(IModuleInfo moduleInfo, Exception error)
        {
            ModuleInfo = moduleInfo;
            Error = error;
        }

        public IModuleInfo ModuleInfo { get; }

        /// <summary>The failure of the load, or null when the module initialized.</summary>
        public Exception Error { get; }
    }
}
