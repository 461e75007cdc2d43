using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using LorraLia.Loader.Shared.Api;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DynamicData;
using LorraLia.Loader.Shared.Security;
using LorraLia.Shared.Services;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using Prism.Modularity;

namespace LorraLia.Loader.Security
{
    internal sealed partial class AssemblyKeyManager : DisposableReactiveObject, IAssemblyKeyProvider
    {
        private static readonly IFluentLog Log = typeof(AssemblyKeyManager).PrepareLogger();
        private static readonly TimeSpan EncryptionKeysExpirationPeriod = TimeSpan.FromDays(1);

        private static readonly string DecryptionKeyPostfix = ".key";
        private static readonly string ObfuscatedEncryptedPostfix = ".dll.encrypted.obfuscated";
        private static readonly string NormalEncryptedPostfix = ".dll.encrypted";

        private static readonly DirectoryInfo NormalModulesFolder = TempDirectoryProvider.CreateSubfolder("lorralia.modules");
        private static readonly DirectoryInfo ObfuscatedModulesFolder = TempDirectoryProvider.CreateSubfolder("lorralia.modules.obfuscated");
        private readonly IModuleCatalog moduleCatalog;
        private readonly IAppModuleLoader moduleLoader;
        private readonly IAssemblySecurityPolicy securityPolicy;
        private readonly IScheduler signalScheduler;
        
        private readonly ISet<string> loadedModuleNames = new HashSet<string>();
        private readonly IDictionary<string,FileInfo> normalModulesByName = GetNormalModules();
        private readonly IDictionary<string, FileInfo> obfuscatedModulesByName = GetObfuscatedModules();
        /// <summary>
        /// Keyed by AssemblyName, so adding an entry whose name is already present replaces the
        /// earlier entry instead of adding a second one.
        /// </summary>
        private readonly SourceCache<AssemblyEncryptionInfo, string> assemblyKeyByName = new SourceCache<AssemblyEncryptionInfo, string>(x => x.AssemblyName);
       
        private static IDictionary<string, FileInfo> GetNormalModules()
        {
            // A missing folder gives an empty lookup rather than an exception, so every key then
            // only produces a debug line.
            if (!NormalModulesFolder.Exists)
            {
                return new Dictionary<string, FileInfo>();
            }

            // Searches subfolders as well; the key is the file name with every occurrence of the
            // postfix removed, e.g. Foo.dll.encrypted becomes Foo, and ToDictionary throws
            // ArgumentException if two files in different subfolders share a name.
            return NormalModulesFolder.GetFiles("*" + NormalEncryptedPostfix, SearchOption.AllDirectories)
                .ToDictionary(x => x.Name.Replace(NormalEncryptedPostfix, string.Empty), x => x);
        }
        
        private static IDictionary<string, FileInfo> GetObfuscatedModules()
        {
            if (!ObfuscatedModulesFolder.Exists)
            {
                return new Dictionary<string, FileInfo>();
            }

            return ObfuscatedModulesFolder.GetFiles("*" + ObfuscatedEncryptedPostfix, SearchOption.TopDirectoryOnly)
                .ToDictionary(x => x.Name.Replace(ObfuscatedEncryptedPostfix, string.Empty), x => x);
        }

        private void OnAssemblyEncrypted(AssemblyEncryptionInfo task)
        {
            Log.Debug($"[EncryptionKeyProvider] Applying key for {task.AssemblyName}, {loadedModuleNames.DumpToString()}");
            ProcessDecryptionKey(task.AssemblyName, task.EncryptionKey);
        }
        
        /// <summary>
        /// Returns true when the name is absent from the catalog, and otherwise whether it is
        /// already in loadedModuleNames; a catalogued module that is not yet loaded is the only
        /// case that returns false.
        /// </summary>
        private bool IsModuleRegistered(string name)
        {
            if (moduleCatalog.Exists(name))
            {
                return loadedModuleNames.Contains(name);
            }
            
            return true;
        }

        private void ProcessDecryptionKey(string name, string key)
        {
            // Processing continues only for a catalogued module not already loaded; any other name
            // raises InvalidOperationException before either folder lookup is consulted.
            var moduleExistsInCatalog = IsModuleRegistered(name);
            if (moduleExistsInCatalog)
            {
                throw new InvalidOperationException($"Module {name} was not registered in catalog, can't load it");
            }

            if (normalModulesByName.TryGetValue(name, out var file))
            {
                ProcessEncryptedModule(key, file);
            }
            else
            {
                Log.Debug($"Normal module {name} was not requested, available modules: {normalModulesByName.Keys.DumpToString()}");
            }
            
            // Checked independently of the normal lookup, so a name present in both folders
            // receives the key twice, once per handler, while a name in neither folder only
            // produces two debug lines.
            if (obfuscatedModulesByName.TryGetValue(name, out var obfuscatedFile))
            {
                ProcessObfuscatedModule(key, obfuscatedFile);
            }
            else
            {
                Log.Debug($"Obfuscated module {name} was not requested, available modules: {obfuscatedModulesByName.Keys.DumpToString()}");
            }
        }
        public IObservableCache<AssemblyEncryptionInfo, string> AssemblyKeyByName => assemblyKeyByName;
        
        private string DumpPostponedToString()
        {
            // An empty lookup yields a one-line message naming the folder instead of an empty
            // table.
            if (!normalModulesByName.Any())
            {
                return $"Normal modules folder is empty at {NormalModulesFolder}";
            }

            return $"Normal modules at {NormalModulesFolder}:\n{normalModulesByName.Select(x => new
            {
                x.Key,
                AssemblyPath = x.Value.FullName,
            }).ToStringTable(string.Empty)}";
        }

        private string DumpObfuscatedToString()
        {
            if (!obfuscatedModulesByName.Any())
            {
                return $"Obfuscated modules folder is empty at {ObfuscatedModulesFolder}";
            }

            // Same layout as the normal dump, but the entries are rendered with DumpToString
            // rather than as a table.
            return $"Obfuscated modules at {ObfuscatedModulesFolder}:\n{obfuscatedModulesByName.Select(x => new
            {
                x.Key,
                AssemblyPath = x.Value.FullName,
            }).DumpToString()}";
        }
    }
}
