/*
 * Loads modules that ship as encrypted assemblies or plugin files once a key for them arrives. The
 * Find methods build name-to-file maps from two directories. HandleAssemblyKey takes an
 * AssemblyEncryptionInfo and passes its name and key to LoadModule. LoadModule refuses a module
 * that is already loaded, then tries the encrypted assembly and the plugin of that name with the
 * same key. The Describe methods turn those maps into log text.
 */
using System.Collections.Concurrent;
using LorraLia.Loader.Prism;
using LorraLia.Shared.Services;
using Prism.Modularity;
using PoeShared;
using PoeShared.Prism;
using PoeShared.Services;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Security;
using PoeShared.Scaffolding;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reactive.Disposables;
using PoeShared.Logging;
using ReactiveUI;
using static StringTable;

namespace LorraLia.Loader.Security
{
    internal sealed partial class SecureAssemblyLoader : DisposableReactiveObject, LicenseClient
    {
        private static readonly IFluentLog Log;
        private static readonly TimeSpan Interval;
        private static readonly string FileMask;
        private static readonly string PluginExtension;
        private static readonly string EncryptedAssemblyExtension;
        private static readonly DirectoryInfo AssembliesDirectory;
        private static readonly DirectoryInfo PluginsDirectory;
        private readonly IModuleCatalog moduleCatalog;
        private readonly LorraLia.Shared.Services.IAppModuleLoader moduleLoader;
        private readonly DynamicData.SourceCache<LorraLia.Loader.Shared.Api.AssemblyEncryptionInfo, string> assemblyKeyByName;
        private readonly LorraLia.Loader.Shared.Security.mincamhlyd securityProvider;
        private readonly IScheduler scheduler;
        private readonly ISet<string> loadedModules;
        private readonly IDictionary<string, FileInfo> encryptedAssemblyByName;
        private readonly IDictionary<string, FileInfo> pluginByName;

        public DynamicData.IObservableCache<LorraLia.Loader.Shared.Api.AssemblyEncryptionInfo, string> AssemblyKeyByName => assemblyKeyByName;

        /// <summary>
        /// Any InvalidOperationException from LoadModule for an already loaded module reaches the
        /// caller of this handler.
        /// </summary>
        private void HandleAssemblyKey(LorraLia.Loader.Shared.Api.AssemblyEncryptionInfo info)
        {
            Log.Debug("Notify new key for AssemblyEncryptionInfo, info: " + info.AssemblyName + " - " + loadedModules.DumpToString());
            LoadModule(info.AssemblyName, info.EncryptionKey);
        }

        /// <summary>
        /// A module counts as loaded only if the catalog knows it and it is also in loadedModules.
        /// A name that is in loadedModules but missing from the catalog reports false.
        /// </summary>
        private bool IsLoaded(string moduleName)
        {
            if (moduleCatalog.Exists(moduleName))
            {
                return loadedModules.Contains(moduleName);
            }
            return false;
        }

        /// <summary>
        /// A missing file is only logged, never thrown. A name can match an encrypted assembly, a
        /// plugin, both, or neither, and each match is loaded with the same key.
        /// </summary>
        private void LoadModule(string moduleName, string encryptionKey)
        {
            bool predicate = IsLoaded(moduleName);
            if (predicate)
            {
                throw new InvalidOperationException("Module " + moduleName + " is already loaded");
            }
            FileInfo value;
            bool flag2 = encryptedAssemblyByName.TryGetValue(moduleName, out value);
            if (flag2)
            {
                LoadEncryptedAssembly(encryptionKey, value);
            }
            else
            {
                Log.Debug("Failed to load module " + moduleName + " - not exists in registry, found: " + encryptedAssemblyByName.Keys.DumpToString());
            }

            FileInfo value2;
            if (!pluginByName.TryGetValue(moduleName, out value2))
            {
                Log.Debug("Failed to load module " + moduleName + GetString(19468) + encryptedAssemblyByName.Keys.DumpToString());
            }
            else
            {
                LoadPlugin(encryptionKey, value2);
            }
        }

        /// <summary>
        /// Returns an empty map when the directory is missing, so lookups just miss.
        /// </summary>
        private static IDictionary<string, FileInfo> FindEncryptedAssemblies()
        {
            if (!AssembliesDirectory.Exists)
            {
                return new Dictionary<string, FileInfo>();
            }
            // The search is recursive, so two files with the same name in different subfolders
            // make ToDictionary throw ArgumentException. Replace strips every occurrence of the
            // extension text, not just the suffix. For example, "Foo" plus the extension gives the
            // key "Foo".
            return AssembliesDirectory.GetFiles(GetString(19641) + EncryptedAssemblyExtension, SearchOption.AllDirectories).ToDictionary(file => file.Name.Replace(EncryptedAssemblyExtension, string.Empty), file => file);
        }

        private static IDictionary<string, FileInfo> FindPlugins()
        {
            if (!PluginsDirectory.Exists)
            {
                return new Dictionary<string, FileInfo>();
            }
            // Only the top directory is searched, and keys are derived the same way as for
            // encrypted assemblies. The default comparer makes the keys case-sensitive.
            return PluginsDirectory.GetFiles(GetString(19647) + PluginExtension, SearchOption.TopDirectoryOnly).ToDictionary(file => file.Name.Replace(PluginExtension, string.Empty), file => file);
        }

        private string DescribeEncryptedAssemblies()
        {
            if (!encryptedAssemblyByName.Any())
            {
                return string.Format(GetString(18605), PluginsDirectory);
            }
            // Lists each name next to its full file path as a table.
            return string.Format(GetString(18503), AssembliesDirectory, encryptedAssemblyByName.Select(pair => new KeyNamePair<string, string>(pair.Key, pair.Value.FullName)).ToStringTable(GetString(18528)));
        }

        private string DescribePlugins()
        {
            if (!pluginByName.Any())
            {
                return string.Format(GetString(18533), PluginsDirectory);
            }
            // Unlike the assembly description, the name and path pairs are dumped as plain text
            // rather than a table.
            return string.Format(GetString(18484), PluginsDirectory, pluginByName.Select(pair => new KeyNamePair<string, string>(pair.Key, pair.Value.FullName)).DumpToString());
        }
    }
}
