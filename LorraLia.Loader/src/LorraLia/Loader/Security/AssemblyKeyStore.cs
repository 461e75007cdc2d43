/*
 * Keeps decryption keys for encrypted loader modules in an observable cache keyed by assembly
 * name, so others can watch it. UpdateAssemblyKeys adds the incoming keys that the cache does not
 * already hold. ApplyAssemblyKey passes an entry's name and key to SetupDecryption.
 * SetupDecryption checks the module against the catalog and the encrypted-module set, then looks
 * up the key file and library file found on disk by name. The on-disk maps come from LoadKeyFiles
 * and LoadLibraryFiles, and each returns an empty map when its directory is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using System.Reactive.Concurrency;
using DynamicData;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Security;
using LorraLia.Shared.Services;
using PoeShared;
using PoeShared.Scaffolding;
using Prism.Modularity;

namespace LorraLia.Loader.Security
{
    internal sealed partial class AssemblyKeyStore : DisposableReactiveObject, IAssemblyKeyStore
    {
        private static readonly ILog Log;
        private static readonly TimeSpan DefaultTimeout;
        private static readonly string KeyExtension;
        private static readonly string LibraryExtension;
        private static readonly string KeyLibraryExtension;
        private static readonly DirectoryInfo KeysDirectory;
        private static readonly DirectoryInfo ModulesDirectory;
        private readonly IModuleCatalog moduleCatalog;
        private readonly IAppModuleLoader moduleLoader;
        private readonly ModuleKeyProvider moduleKeyProvider;
        private readonly IScheduler scheduler;
        private readonly ISet<string> encryptedModules;
        private readonly IDictionary<string, FileInfo> keyFileByName;
        private readonly IDictionary<string, FileInfo> libraryFileByName;
        private readonly SourceCache<AssemblyEncryptionInfo, string> assemblyKeyByName;

        public DynamicData.IObservableCache<AssemblyEncryptionInfo, string> AssemblyKeyByName => assemblyKeyByName;
        
        public void UpdateAssemblyKeys(IDictionary<string, string> assemblyKeys)
        {
            Guard.ArgumentNotNull(assemblyKeys, nameof(assemblyKeys));
            
            Log.Debug(assemblyKeys.Any() ? $"[ApplicationTokenProvider] Provided instance keys: {assemblyKeys.Keys.DumpToString()}" : $"[ApplicationTokenProvider] No instance keys were provided");
            // Only names not yet in the cache pass the filter, so a key that arrives again for a
            // known assembly leaves the stored key unchanged. For example, if A and B are provided
            // and A is already cached, only B becomes a new entry.
            var knownKeys = assemblyKeys
                .Where(x => assemblyKeyByName.Lookup(x.Key).HasValue == false)
                .Select(x => new AssemblyEncryptionInfo(x.Key, x.Value))
                .ToArray();
            
            Log.Debug($"[ApplicationTokenProvider] Transferring {knownKeys.Length} known keys {knownKeys.Select(x => x.AssemblyName).DumpToString()}.\n\tProvided: {assemblyKeys.Keys.DumpToString()}\n\tAggregated: {assemblyKeyByName.Keys.DumpToString()}");   
            // Because of the filter, AddOrUpdate only adds here, and each new name is a separate
            // cache edit seen by subscribers.
            knownKeys.ForEach(x => assemblyKeyByName.AddOrUpdate(x));
        }

        /// <summary>
        /// Searches KeysDirectory and all its subfolders and strips every occurrence of
        /// KeyLibraryExtension from each file name. Two key files with the same name in different
        /// subfolders make ToDictionary throw ArgumentException.
        /// </summary>
        private static IDictionary<string, FileInfo> LoadKeyFiles()
        {
            if (!KeysDirectory.Exists)
            {
                return new Dictionary<string, FileInfo>();
            }

            return KeysDirectory
                .GetFiles($"*{KeyLibraryExtension}", SearchOption.AllDirectories)
                .ToDictionary(x => x.Name.Replace(KeyLibraryExtension, string.Empty), x => x);
        }

        /// <summary>
        /// Unlike key files, library files are read only from the top level of ModulesDirectory, so
        /// a library in a subfolder is never matched by name.
        /// </summary>
        private static IDictionary<string, FileInfo> LoadLibraryFiles()
        {
            if (!ModulesDirectory.Exists)
            {
                return new Dictionary<string, FileInfo>();
            }

            return ModulesDirectory
                .GetFiles($"*{LibraryExtension}", SearchOption.TopDirectoryOnly)
                .ToDictionary(x => x.Name.Replace(LibraryExtension, string.Empty), x => x);
        }

        private void ApplyAssemblyKey(AssemblyEncryptionInfo encryptionInfo)
        {
            Log.Debug($"[ApplicationTokenProvider] Transferring assembly {encryptionInfo.AssemblyName} with [Encrypted],  known: {encryptedModules.DumpToString()}");
            SetupDecryption(encryptionInfo.AssemblyName, encryptionInfo.EncryptionKey);
        }

        private bool IsUncatalogedEncryptedModule(string moduleName)
        {
            // True when the catalog has no module of this name but the encrypted-module set lists
            // it.
            return !moduleCatalog.Exists(moduleName) && encryptedModules.Contains(moduleName);
        }

        private void SetupDecryption(string moduleName, string encryptionKey)
        {
            // Such a module stops setup with an exception before either file lookup runs.
            if (IsUncatalogedEncryptedModule(moduleName))
            {
                throw new InvalidOperationException($"Encryption info required but module {moduleName} does not require it");
            }

            // The key file and the library file are looked up separately. A missing file is only
            // logged and the other step still runs, so a module with neither file completes
            // without loading anything.
            if (keyFileByName.TryGetValue(moduleName, out var keyFileInfo))
            {
                LoadKeyModule(encryptionKey, keyFileInfo);
            }
            else
            {
                Log.Debug($"[ApplicationTokenProvider] Decryption key not found for module {moduleName}, known names: {keyFileByName.Keys.DumpToString()}");
            }
            
            if (libraryFileByName.TryGetValue(moduleName, out var libraryFileInfo))
            {
                LoadLibraryModule(encryptionKey, libraryFileInfo);
            }
            else
            {
                Log.Debug($"[ApplicationTokenProvider] Library .dll not found for module {moduleName}, known names: {libraryFileByName.Keys.DumpToString()}");
            }
        }
    }
}
