/*
 * Tracks encryption keys for protected application assemblies and writes updated keys to files on
 * disk. At setup, key files are found by scanning the embedded resource directory and its
 * subdirectories. Header files are found in the top level of the content resource directory. Both
 * sets are indexed by assembly name, derived by stripping the file postfix. An update checks the
 * assembly against the module catalog and the protected-module set, then writes the key to
 * whichever of its key and header files exist. Current keys per assembly are published as an
 * observable cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Loader.Security;
using LorraLia.Loader.Services;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Security;
using LorraLia.Loader.Shared.Services;
using LorraLia.Shared.Services;
using Prism.Modularity;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using ReactiveUI;

namespace LorraLia.Loader.Security
{
    internal sealed partial class AssemblyKeyRegistry : DisposableReactiveObject, IAssemblyKeyRegistry
    {
        private static readonly IFluentLog Log = typeof(AssemblyKeyRegistry).PrepareLogger();
        private static readonly TimeSpan EncryptionInfoRefreshPeriod;

        private static readonly string AssemblyFilePostfix;
        private static readonly string AssemblyHeaderPostfix;
        private static readonly string AssemblyEncryptionKeyHeaderPostfix;

        private static readonly DirectoryInfo EmbeddedResourceDirectory;
        private static readonly DirectoryInfo ContentResourceDirectory;
        private readonly IModuleCatalog moduleCatalog;
        private readonly IAppModuleLoader moduleLoader;
        private readonly IKeyFileStore protectedModulesRepository;
        private readonly IScheduler uiScheduler;
        /// <summary>
        /// Names of modules for which encryption is supported; consulted together with the module
        /// catalog in SupportsAssemblyEncryption.
        /// </summary>
        private readonly ISet<string> protectedModules;
        /// <summary>
        /// Assembly name to key file, as built by GetEncryptionKeyFilesByAssemblyName; used to find
        /// where an updated key is written.
        /// </summary>
        private readonly IDictionary<string, FileInfo> encryptionInfoKeys;
        /// <summary>
        /// Assembly name to header file, as built by GetEncryptionHeaderFilesByAssemblyName; used
        /// independently of encryptionInfoKeys, so an assembly may have one file without the other.
        /// </summary>
        private readonly IDictionary<string, FileInfo> encryptionInfoHeaders;

        /// <summary>
        /// Keyed by AssemblyName, so adding info for a name already present replaces the earlier
        /// entry instead of adding a second one.
        /// </summary>
        private readonly SourceCache<AssemblyEncryptionInfo, string> assemblyKeyByNameImpl = new(x => x.AssemblyName);

        /// <summary>
        /// Returns an empty map when the directory does not exist, so callers never get null. Only
        /// top-level files are scanned.
        /// </summary>
        private static IDictionary<string,  FileInfo> GetEncryptionHeaderFilesByAssemblyName()
        {
            if (!ContentResourceDirectory.Exists)
            {
                return new Dictionary<string, FileInfo>();
            }
            var files = ContentResourceDirectory
                .GetFiles("*" + AssemblyHeaderPostfix, SearchOption.TopDirectoryOnly);

            var result = files
                .ToDictionary(x => x.Name.Replace(AssemblyHeaderPostfix, string.Empty), x => x);
            return result;
        }

        /// <summary>
        /// Unlike the header scan, this searches all subdirectories. Two files with the same name
        /// in different folders yield the same key, and ToDictionary then throws ArgumentException.
        /// </summary>
        private static IDictionary<string, FileInfo> GetEncryptionKeyFilesByAssemblyName()
        {
            if (!EmbeddedResourceDirectory.Exists)
            {
                return new Dictionary<string, FileInfo>();
            }
            var files = EmbeddedResourceDirectory
                .GetFiles("*" + AssemblyEncryptionKeyHeaderPostfix, SearchOption.AllDirectories);

            var result = files
                .ToDictionary(x => x.Name.Replace(AssemblyEncryptionKeyHeaderPostfix, string.Empty), x => x);
            return result;
        }
        
        /// <summary>
        /// Logs the assembly and the protected-module set, then delegates to the name-and-key
        /// overload.
        /// </summary>
        private void UpdateAssemblyEncryptionKey(AssemblyEncryptionInfo encryptionInfo)
        {
            Log.Debug($"Assembly: {encryptionInfo.AssemblyName} (all supported modules: {protectedModules.DumpToString()}");
            UpdateAssemblyEncryptionKey(encryptionInfo.AssemblyName, encryptionInfo.EncryptionKey);
        }

        /// <summary>
        /// Returns true only when the name is both known to the module catalog and listed in
        /// protectedModules. A name missing from the catalog gives false whatever the set holds.
        /// </summary>
        private bool SupportsAssemblyEncryption(string assemblyName)
        {
            if (moduleCatalog.Exists(assemblyName))
            {
                return protectedModules.Contains(assemblyName);
            }
            return false;
        }

        private void UpdateAssemblyEncryptionKey(string assemblyName, string encryptionKey)
        {
            var isAppModule = SupportsAssemblyEncryption(assemblyName);
            if (isAppModule)
            {
                throw new InvalidOperationException($"Specified assembly '{assemblyName}' is not protected assembly");
            }
            // The key file and the header file are updated separately. A missing entry is only
            // logged at debug level, so no exception is raised and the other file is still
            // written.
            if (encryptionInfoKeys.TryGetValue(assemblyName, out var keyFilePath))
            {
                UpdateEncryptionInfoKey(encryptionKey, keyFilePath);
            }
            else
            {
                Log.Debug($"Failed to update key for assembly {assemblyName} - not found file to store header in, existing: {encryptionInfoKeys.Keys.DumpToString()}");
            }

            if (encryptionInfoHeaders.TryGetValue(assemblyName, out var headerFilePath))
            {
                UpdateEncryptionInfoFile(encryptionKey, headerFilePath);
            }
            else
            {
                Log.Debug($"Failed to update header for assembly {assemblyName} - not found file to store header in, existing: {encryptionInfoHeaders.Keys.DumpToString()}");
            }
        }

        public IObservableCache<AssemblyEncryptionInfo, string> AssemblyKeyByName => assemblyKeyByNameImpl;

        /// <summary>
        /// Builds debug text listing each assembly name with the full path of its key file, or a
        /// one-line note when none were found.
        /// </summary>
        private string DumpDbgInfoKeyFiles()
        {
            if (!encryptionInfoKeys.Any())
            {
                return $"{EmbeddedResourceDirectory} - no header files found";
            }
            return $"{EmbeddedResourceDirectory}:\n{encryptionInfoKeys.Select(x => new {Key = x.Key, Value = x.Value.FullName}).ToStringTable("- ")}";
        }

        /// <summary>
        /// Same as DumpDbgInfoKeyFiles but for header files; here the pairs are rendered with
        /// DumpToString instead of a table.
        /// </summary>
        private string DumpDbgInfoHeaderFiles()
        {
            if (!encryptionInfoHeaders.Any())
            {
                return $"{ContentResourceDirectory} - no header files found";
            }
            return $"{ContentResourceDirectory}:\n{encryptionInfoHeaders.Select(x => new {Key = x.Key, Value = x.Value.FullName}).DumpToString()}";
        }
    }
}
