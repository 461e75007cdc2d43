/*
 * Keeps a cache of assembly names and their encryption keys, and loads named encrypted modules
 * from two folders on disk: a default folder scanned recursively and an alien folder scanned only
 * at its top level. Server-provided keys enter the cache through AddAssemblyKeys, which only adds
 * names not yet cached, and the cache is exposed as an observable for subscribers. For a load
 * request, the name is checked against the Prism module catalog and the set of loaded names, then
 * looked up in both file maps. A match in either map is passed with the key to that folder's load
 * method, and a match in both leads to two loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using DynamicData;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Security;
using LorraLia.Shared.Services;
using log4net;
using PoeShared;
using PoeShared.Scaffolding;
using Prism.Modularity;

namespace LorraLia.Loader.Security
{
    internal sealed partial class EncryptedModuleLoader : DisposableReactiveObject, IEncryptedModuleLoader
    {
        private static readonly ILog Log;
        private static readonly TimeSpan StatusUpdateTimeout;
        private static readonly string PackedModuleExtension;
        private static readonly string AlienModuleSuffix;
        private static readonly string DefaultModuleSuffix;
        private static readonly DirectoryInfo DefaultModulesPath;
        private static readonly DirectoryInfo AlienModulesPath;
        
        private readonly IModuleCatalog moduleCatalog;
        private readonly IAppModuleLoader assemblyLoader;
        private readonly AssemblyDecryptor assemblyDecryptor;
        private readonly IScheduler scheduler;
        /// <summary>
        /// Names counted as loaded alongside those in the Prism catalog; IsModuleLoaded consults
        /// both.
        /// </summary>
        private readonly ISet<string> loadedModules;
        /// <summary>
        /// Maps a file name, with the default suffix removed, to its file; built by
        /// LoadDefaultModules.
        /// </summary>
        private readonly IDictionary<string, FileInfo> defaultModuleNameToPath;
        private readonly IDictionary<string, FileInfo> alienModuleNameToPath;
        /// <summary>
        /// Keyed by assembly name; AddAssemblyKeys only inserts, so a cached key is not replaced
        /// there.
        /// </summary>
        private readonly SourceCache<AssemblyEncryptionInfo, string> assemblyByName;

        public IObservableCache<AssemblyEncryptionInfo, string> AssemblyKeyByName => assemblyByName;

        /// <summary>
        /// Returns an empty map when the folder is missing. Otherwise every file ending in the
        /// suffix, in any subfolder, is keyed by its name with the suffix stripped. ToDictionary
        /// throws if two subfolders hold the same file name.
        /// </summary>
        private static IDictionary<string, FileInfo> LoadDefaultModules()
        {
            if (!DefaultModulesPath.Exists)
            {
                return new Dictionary<string, FileInfo>();
            }
            return DefaultModulesPath.GetFiles($"*{DefaultModuleSuffix}", SearchOption.AllDirectories)
                .ToDictionary(file => file.Name.Replace(DefaultModuleSuffix, string.Empty), file => file);
        }

        /// <summary>
        /// Same as LoadDefaultModules but for the alien folder and suffix, and without descending
        /// into subfolders.
        /// </summary>
        private static IDictionary<string, FileInfo> LoadAlienModules()
        {
            if (!AlienModulesPath.Exists)
            {
                return new Dictionary<string, FileInfo>();
            }
            return AlienModulesPath.GetFiles($"*{AlienModuleSuffix}", SearchOption.TopDirectoryOnly)
                .ToDictionary(file => file.Name.Replace(AlienModuleSuffix, string.Empty), file => file);
        }

        /// <summary>
        /// Logs the current loaded set, then hands the info's name and key to LoadModulesFromInfo,
        /// which may throw.
        /// </summary>
        private void LoadModuleFromNativeAssemblyLoader(AssemblyEncryptionInfo assemblyInfo)
        {
            Log.Debug($"[Loader] Native module {assemblyInfo.AssemblyName} load attempt detected, " +
                          $"loaded modules list: {loadedModules.DumpToString()}");
            LoadModulesFromInfo(assemblyInfo.AssemblyName, assemblyInfo.EncryptionKey);
        }

        private bool IsModuleLoaded(string moduleName)
        {
            return moduleCatalog.Exists(moduleName) || loadedModules.Contains(moduleName);
        }

        private void LoadModulesFromInfo(string moduleName, string encryptionKey)
        {
            // A name already known is treated as an error, so a repeat request for one name throws
            // InvalidOperationException.
            var isModuleLoaded = IsModuleLoaded(moduleName);
            if (isModuleLoaded)
            {
                throw new InvalidOperationException($"Could not find native assembly named {moduleName} - has it been overriden?");
            }

            // Default and alien maps are checked independently, default first; a name missing from
            // both only produces debug logs and loads nothing.
            if (defaultModuleNameToPath.TryGetValue(moduleName, out var moduleFile))
            {
                LoadDefaultModule(encryptionKey, moduleFile);
            }
            else
            {
                Log.Debug($"Could not find native assembly with path {moduleName}, available modules: " + defaultModuleNameToPath.Keys.DumpToString());
            }

            if (alienModuleNameToPath.TryGetValue(moduleName, out var secondaryModuleFile))
            {
                LoadAlienModule(encryptionKey, secondaryModuleFile);
            }
            else
            {
                Log.Debug($"Could not find native assembly with path {moduleName}, available modules: " + defaultModuleNameToPath.Keys.DumpToString());
            }
        }

        public void AddAssemblyKeys(IDictionary<string, string> assemblyKeys)
        {
            // Null input throws; empty input only logs and adds nothing.
            Guard.ArgumentNotNull(assemblyKeys, nameof(assemblyKeys));
            Log.Debug(!assemblyKeys.Any()
                ? $"no assembly keys returned by server"
                : $"Assembly keys returned by server: {Environment.NewLine}{assemblyKeys.Keys.DumpToString()}");
            
            // Only names absent from the cache are kept: with cache {A} and input {A: k2, B: k3},
            // just B is added and A keeps its earlier key.
            var updates = assemblyKeys
                .Where(x => !assemblyByName.Lookup(x.Key).HasValue)
                .Select(x => new AssemblyEncryptionInfo {AssemblyName = x.Key, EncryptionKey = x.Value})
                .ToArray();
            
            Log.Debug($"Adding encrypted info to cache, assemblies=\n{updates.Select(x => x.AssemblyName).DumpToString()}, assembly keys:\n"
                          + $"{assemblyKeys.Keys.DumpToString()}, loader cache state: {assemblyByName.Keys.DumpToString()}");
                
            // Insertion happens after the full list is built and logged, one AddOrUpdate per
            // entry.
            updates.ForEach(x => assemblyByName.AddOrUpdate(x));
        }
    }
}
