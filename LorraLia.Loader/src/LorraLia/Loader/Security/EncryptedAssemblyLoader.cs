/*
 * Holds encryption keys per assembly name and finds the matching files on disk to load. It looks
 * for "*.Local.dll" files at the top of Modules and "*.WPF.dll" files anywhere under Plugins. Each
 * file is keyed by its name with that suffix removed. RegisterAssemblyKeys adds keys to an
 * observable cache, which AssemblyKeyByName exposes read-only. LoadAssembly passes one key to both
 * the module path and the plugin path, so the same name can load from both folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using log4net;
using Prism.Modularity;
using PoeShared;
using PoeShared.Scaffolding;
using DynamicData;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Security;
using LorraLia.Shared.Services;

namespace LorraLia.Loader.Security
{
    internal sealed partial class EncryptedAssemblyLoader : DisposableReactiveObject, IAssemblyKeyRegistry
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(EncryptedAssemblyLoader));

        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

        private static readonly string KeyCheckerModuleName = @"KeyCheckerEx.WPF";
        private static readonly string LocalModuleSuffix = @".Local.dll";
        private static readonly string PluginSuffix = @".WPF.dll";

        /// <summary>
        /// Relative paths, so both folders are resolved against the process working directory.
        /// </summary>
        private static readonly DirectoryInfo PluginsDirectory = new("Plugins");
        private static readonly DirectoryInfo ModulesDirectory = new("Modules");

        private readonly IModuleCatalog moduleCatalog;
        private readonly IAppModuleLoader moduleLoader;
        private readonly AssemblyKeyStore assemblyKeyStore;
        private readonly IScheduler scheduler;
        private readonly ISet<string> loadedCatalogModules;
        private readonly IDictionary<string, FileInfo> modulesByName;

        private readonly IDictionary<string, FileInfo> pluginsByName;

        private readonly SourceCache<AssemblyEncryptionInfo, string>
            assemblyKeyByName;

        private static IDictionary<string, FileInfo> GetPluginFiles()
        {
            if (!PluginsDirectory.Exists)
            {
                return new Dictionary<string, FileInfo>();
            }

            // Replace strips every occurrence of the suffix, so "Foo.WPF.dll" maps to "Foo".
            // ToDictionary throws if two subfolders hold files with the same name.
            return PluginsDirectory
                .GetFiles("*" + PluginSuffix, SearchOption.AllDirectories)
                .ToDictionary(x => x.Name.Replace(PluginSuffix, string.Empty), x => x);
        }
        private static IDictionary<string, FileInfo> GetModuleFiles()
        {
            if (!ModulesDirectory.Exists)
            {
                return new Dictionary<string, FileInfo>();
            }

            // Only the top directory is searched, so "Bar.Local.dll" becomes key "Bar" and nested
            // files are ignored.
            return ModulesDirectory
                .GetFiles("*" + LocalModuleSuffix,SearchOption.TopDirectoryOnly)
                .ToDictionary(x => x.Name.Replace(LocalModuleSuffix, string.Empty), x => x);
        }
        private void LoadAssembly(AssemblyEncryptionInfo info)
        {
            Log.Debug(
                $"Module found in encryption catalog: {info.AssemblyName}, loaded modules from catalog: {loadedCatalogModules.DumpToString()}");
            LoadAssembly(info.AssemblyName, info.EncryptionKey);
        }
        /// <summary>
        /// Returns true only when the name is absent from moduleCatalog and also present in
        /// loadedCatalogModules; every other combination returns false.
        /// </summary>
        private bool IsMissingFromCatalog(string assemblyName)
        {
            if (!moduleCatalog.Exists(assemblyName))
            {
                return loadedCatalogModules.Contains(assemblyName);
            }

            return false;
        }
        private void LoadAssembly(string assemblyName, string encryptionKey)
        {
            if (IsMissingFromCatalog(assemblyName))
            {
                throw new InvalidOperationException($"Could not find module {assemblyName} in catalog");
            }

            // A name found in neither map only logs at debug level and throws nothing, so a
            // missing file fails silently.
            if (modulesByName.TryGetValue(assemblyName,out var moduleFile))
            {
                LoadEncryptedModule(encryptionKey, moduleFile);
            }
            else
            {
                Log.Debug($"Could not find module {assemblyName} in modules storage: {modulesByName.Keys.DumpToString()}");
            }

            // This check is independent of the module check above, so a name present in both maps
            // is loaded twice with the same key.
            if (pluginsByName.TryGetValue(assemblyName,out var pluginFile))
            {
                LoadPlugin(encryptionKey, pluginFile);
            }
            else
            {
                Log.Debug($"Could not find module {assemblyName} in plugin storage: {pluginsByName.Keys.DumpToString()}");
            }
        }

        public IObservableCache<AssemblyEncryptionInfo, string> AssemblyKeyByName => assemblyKeyByName;
        
        public void RegisterAssemblyKeys(IDictionary<string, string> assemblyKeys)
        {
            // A null argument throws here, while an empty dictionary logs "<NONE>" and adds
            // nothing.
            Guard.ArgumentNotNull(assemblyKeys, nameof(assemblyKeys));
            
            Log.Debug($"Received encryption infos:{(!assemblyKeys.Any() ? "<NONE>" : assemblyKeys.Keys.DumpToString())}");
            // Names already in the cache are filtered out, so a new key for a known name never
            // replaces the stored one. For example, with "A" cached, {A, B} adds only B.
            var newInfos = assemblyKeys
                .Where(x => assemblyKeyByName.Lookup(x.Key).HasValue == false).Select(x => new AssemblyEncryptionInfo { AssemblyName = x.Key, EncryptionKey = x.Value }).ToArray();
            Log.Debug($@"Loading assemblies:
{newInfos.Select(x => x.AssemblyName).DumpToString()}
Received modules:
{assemblyKeys.Keys.DumpToString()}
In cache:
{assemblyKeyByName.Keys.DumpToString()}");
            // Each AddOrUpdate emits a change through AssemblyKeyByName to anyone observing the
            // cache.
            newInfos
                .ForEach(x => assemblyKeyByName.AddOrUpdate(x));
        }
    }
}
