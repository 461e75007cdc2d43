/*
 * Finds encrypted plugin files under the Plugins folder and key files in an app-data folder, then
 * decrypts each plugin in memory and hands the bytes to the app's module loader. Both lookups map
 * a file name, with its extension text removed, to its file. LoadModule reads, decrypts and loads
 * one file, and records its name in loadedModules only when all steps succeed.
 * IsUnregisteredModule compares that record against the module catalog.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Security.Cryptography;
using DynamicData;
using LorraLia.Loader.Prism;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Security;
using LorraLia.Shared.Services;
using PoeShared.Logging;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using Prism.Modularity;
using ReactiveUI;
using Unity;
using Unity.Resolution;

namespace LorraLia.Loader.Security
{
    internal sealed partial class SecureModuleLoader :
        DisposableReactiveObject,
        ILicenseValidator
    {
        private static readonly IFluentLog Log = typeof(SecureModuleLoader).PrepareLogger();
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(3);

        private static readonly string ModuleExtension = ResourceStrings.Lookup(18792);
        private static readonly string KeyFileExtension = ResourceStrings.Lookup(18798);
        private static readonly string EncryptedModuleExtension = ResourceStrings.Lookup(18810); 
        private static readonly DirectoryInfo PluginsDirectory = new("Plugins");
        private static readonly DirectoryInfo KeysDirectory = new DirectoryInfo(DirectoryKnownLocations.AppDataEncryptedDirectory);
        
        private readonly IModuleCatalog moduleCatalog;
        private readonly IAppModuleLoader appModuleLoader;
        private readonly AssemblyCipher assemblyCipher;
        private readonly IScheduler scheduler;
        
        /// <summary>
        /// Holds full file names, extension included, added only after a module loaded without
        /// error.
        /// </summary>
        private readonly ISet<string> loadedModules = new HashSet<string>();
        private readonly IDictionary<string, FileInfo> moduleFiles;
        private readonly IDictionary<string, FileInfo> keyFiles;
        private readonly SourceCache<AssemblyEncryptionInfo, string> assemblyKeyByName;

        /// <summary>
        /// A missing Plugins folder yields an empty map rather than an exception.
        /// </summary>
        private static IDictionary<string, FileInfo> FindModuleFiles()
        {
            if (!PluginsDirectory.Exists)
            {
                return new Dictionary<string, FileInfo>();
            }

            // The search includes subfolders, so two files with the same name in different folders
            // make ToDictionary throw on the duplicate key.
            return PluginsDirectory
                .GetFiles(ResourceStrings.Lookup(16249) + EncryptedModuleExtension, SearchOption.AllDirectories)
                .ToDictionary(x => x.Name.Replace(EncryptedModuleExtension, string.Empty), x => x);
        }
        
        /// <summary>
        /// Unlike the plugin search, key files are looked up only directly inside the keys folder.
        /// </summary>
        private static IDictionary<string, FileInfo> FindKeyFiles()
        {
            if (!KeysDirectory.Exists)
            {
                return new Dictionary<string, FileInfo>();
            }

            return KeysDirectory
                .GetFiles(ResourceStrings.Lookup(16251) + KeyFileExtension, SearchOption.TopDirectoryOnly)
                .ToDictionary(x => x.Name.Replace(KeyFileExtension, string.Empty), x => x);
        }

        /// <summary>
        /// True only for a name that this loader has recorded as loaded but that the catalog does
        /// not list.
        /// </summary>
        private bool IsUnregisteredModule(string moduleName)
        {
            return !moduleCatalog.Exists(moduleName) && loadedModules.Contains(moduleName);
        }
        
        private void LoadModule(string assemblyName, FileInfo file)
        {
            // The state object is created before the try block so that the catch block can still
            // name the file being processed.
            var state = new ModuleLoadState { file = file };

            try
            {
                // A missing file is only warned about and returns early, so it is never added to
                // loadedModules.
                if (!state.file.Exists)
                {
                    Log.Warn(ResourceStrings.Lookup(15894) + state.file.Name + ResourceStrings.Lookup(15872) + state.file);
                    return;
                }

                state.fileBytes = File.ReadAllBytes(state.file.FullName);
                // Passing lambdas means the debug messages are only built when debug logging runs.
                Log.Debug(() => state.BuildLoadingMessage());
                // Decryption is keyed by the assembly name, and the module is loaded from the
                // decrypted bytes without writing them to disk.
                state.decryptedBytes = assemblyCipher.jvqbgolmqx(assemblyName, state.fileBytes);
                Log.Debug(() => state.BuildDecryptedMessage());
                
                appModuleLoader.LoadModulesFromBytes(state.decryptedBytes, state.file);
                Log.Info(ResourceStrings.Lookup(15980) + state.file.Name + ResourceStrings.Lookup(15972));
                loadedModules.Add(state.file.Name);
            }
            catch (Exception ex)
            {
                // Any failure while reading, decrypting or loading is logged together with the
                // current module keys instead of being rethrown.
                Log.Error(ResourceStrings.Lookup(15945) + state.file.Name, ex);
                Log.Warn(ResourceStrings.Lookup(14764) + state.file.Name + ResourceStrings.Lookup(14751) + moduleFiles.Keys.DumpToString());
                moduleFiles.Remove(state.file.Name);
            }
        }
        
        /// <summary>
        /// Exposes the cache through its observable interface, so callers can read and watch it but
        /// not edit it.
        /// </summary>
        public IObservableCache<AssemblyEncryptionInfo, string> AssemblyKeyByName => assemblyKeyByName;

        private sealed partial class ModuleLoadState
        {
            public FileInfo file;
            public byte[] fileBytes;
            public byte[] decryptedBytes;
        }
    }
}
