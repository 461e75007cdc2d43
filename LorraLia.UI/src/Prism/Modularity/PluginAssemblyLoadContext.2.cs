/*
 * Loads a plugin's assemblies into their own non-collectible AssemblyLoadContext, using an
 * AssemblyDependencyResolver built from the plugin's path to locate dependency files. Lookups that
 * fail are handed to the context's Resolving handler. AssemblyNameMatcher compares loaded
 * assemblies with a requested name by exact full name.
 */
using System.Reactive;
using System.Reactive.Concurrency;
using LorraLia.OnTopReplica;
using LorraLia.UI.AutomationChains;
using LorraLia.UI.AutomationChains.Services;
using LorraLia.UI.Core.AutomationChains;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Models.Hotkeys;
using LorraLia.UI.ProcessSelector.Prism;
using LorraLia.UI.Prism.Modularity;
using LorraLia.UI.Prism.Services;
using LorraLia.UI.SplashWindow.Services;
using LorraLia.UI.SplashWindow.Views;
using LorraLia.UI.Tray.ViewModels;
using PoeShared.Bindings;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Prism;
using PoeShared.Prism.Navigation;
using PoeShared.Prism.Services;
using PoeShared.Prism.Services.Exceptions;
using PoeShared.StaticFiles;
using PoeShared.UI;
using Prism.Ioc;
using Prism.Modularity;
using Unity;

namespace LorraLia.UI.Prism.Modularity
{
    internal sealed partial class PluginAssemblyLoadContext : System.Runtime.Loader.AssemblyLoadContext
    {
        private static readonly IFluentLog Log = typeof(PluginAssemblyLoadContext).PrepareLogger();
        private readonly System.Runtime.Loader.AssemblyDependencyResolver dependencyResolver;

        /// <summary>
        /// isCollectible: false means the assemblies stay loaded for the life of the process.
        /// </summary>
        public PluginAssemblyLoadContext(string name, string pluginPath) : base(name, isCollectible: false)
        {
            dependencyResolver = new System.Runtime.Loader.AssemblyDependencyResolver(pluginPath);
            // Resolving is raised only after the context's normal load path finds nothing;
            // orsrqtcqxv handles those lookups.
            base.Resolving += orsrqtcqxv;
        }

        private sealed class AssemblyNameMatcher
        {
            public PluginAssemblyLoadContext owner;
            public System.Reflection.AssemblyName targetName;
            public System.Reflection.Assembly loadedAssembly;

            internal bool NameMatches(
                System.Reflection.Assembly assembly)
            {
                // FullName includes version, culture and public key token, so a different version
                // of the same assembly does not match.
                return assembly.FullName == targetName.FullName;
            }
        }
    }
}
