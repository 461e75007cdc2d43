/*
 * Finds module files on disk and loads a named assembly when a key for it arrives. Two static
 * scans build maps from module name to file: one searches the encrypted modules folder
 * recursively, and one searches only the top level of the plain modules folder. A missing folder
 * gives an empty map. HandleAssemblyKey logs and passes the name and key to LoadAssembly.
 * LoadAssembly refuses a module already reported as loaded, then loads the encrypted file, the
 * plain file or both, whichever maps hold the name, and logs each one that is absent.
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
using PoeShared.Logging;
using PoeShared.Scaffolding;
using Prism.Modularity;

namespace LorraLia.Loader.Security
{
    internal sealed partial class AssemblySecurityLoader : DisposableReactiveObject, IAssemblySecurityService
    {
        private static readonly IFluentLog Log;
        private static readonly TimeSpan OperationTimeout;
        private static readonly string ModulesFolderName;
        private static readonly string PlainModuleExtension;
        private static readonly string EncryptedModuleExtension;
        private static readonly DirectoryInfo EncryptedModulesDirectory;
        private static readonly DirectoryInfo PlainModulesDirectory;
        private readonly IModuleCatalog moduleCatalog;
        private readonly IAppModuleLoader moduleLoader;
        private readonly cwofvmnpnx securityClient;
        private readonly IScheduler scheduler;
        /// <summary>
        /// Names checked by IsModuleLoaded; a name counts as loaded only when the module catalog
        /// also knows it.
        /// </summary>
        private readonly ISet<string> loadedAssemblies;
        private readonly IDictionary<string, FileInfo> encryptedModuleFiles;
        private readonly IDictionary<string, FileInfo> plainModuleFiles;
        /// <summary>
        /// Backing store for AssemblyKeyByName; consumers observe it through that read-only cache
        /// interface but cannot add to it.
        /// </summary>
        private readonly SourceCache<AssemblyEncryptionInfo, string> assemblyKeySource;

        public IObservableCache<AssemblyEncryptionInfo, string> AssemblyKeyByName => assemblyKeySource;

        private static IDictionary<string, FileInfo> GetEncryptedModuleFiles()
        {
            if (!AssemblySecurityLoader.EncryptedModulesDirectory.Exists)
                return new Dictionary<string, FileInfo>();
            // Keys are file names with every occurrence of the extension removed, so Foo plus the
            // extension maps to Foo. Since the search recurses, two files with the same name in
            // different subfolders make ToDictionary throw.
            return AssemblySecurityLoader.EncryptedModulesDirectory.GetFiles(StringTable.GetString(25137) + AssemblySecurityLoader.EncryptedModuleExtension, SearchOption.AllDirectories).ToDictionary<FileInfo, string, FileInfo>((Func<FileInfo, string>) (file => file.Name.Replace(AssemblySecurityLoader.EncryptedModuleExtension, string.Empty)), (Func<FileInfo, FileInfo>) (file => file));
        }

        private static IDictionary<string, FileInfo> GetPlainModuleFiles()
        {
            if (!AssemblySecurityLoader.PlainModulesDirectory.Exists)
                return new Dictionary<string, FileInfo>();
            // Only the top folder is searched, so unlike the encrypted map, this one cannot
            // collide across subfolders; keys are derived the same way.
            return AssemblySecurityLoader.PlainModulesDirectory.GetFiles(StringTable.GetString(25143) + AssemblySecurityLoader.PlainModuleExtension, SearchOption.TopDirectoryOnly).ToDictionary<FileInfo, string, FileInfo>((Func<FileInfo, string>) (file => file.Name.Replace(AssemblySecurityLoader.PlainModuleExtension, string.Empty)), (Func<FileInfo, FileInfo>) (file => file));
        }

        private string DescribeEncryptedModules()
        {
            // An empty folder gets its own message, while a non-empty one lists each name with its
            // full path.
            if (!encryptedModuleFiles.Any())
                return string.Format(StringTable.GetString(26149), (object) AssemblySecurityLoader.EncryptedModulesDirectory);
            return string.Format(StringTable.GetString(26367), (object) AssemblySecurityLoader.EncryptedModulesDirectory, (object) encryptedModuleFiles.Select<KeyValuePair<string, FileInfo>, NamePathPair<string, string>>((Func<KeyValuePair<string, FileInfo>, NamePathPair<string, string>>) (entry => new NamePathPair<string, string>(entry.Key, entry.Value.FullName))).ToStringTable<NamePathPair<string, string>>(StringTable.GetString(26334)));
        }

        private string DescribePlainModules()
        {
            if (!plainModuleFiles.Any())
                return string.Format(StringTable.GetString(26333), (object) AssemblySecurityLoader.PlainModulesDirectory);
            return string.Format(StringTable.GetString(26274), (object) AssemblySecurityLoader.PlainModulesDirectory, (object) plainModuleFiles.Select<KeyValuePair<string, FileInfo>, NamePathPair<string, string>>((Func<KeyValuePair<string, FileInfo>, NamePathPair<string, string>>) (entry => new NamePathPair<string, string>(entry.Key, entry.Value.FullName))).DumpToString<NamePathPair<string, string>>());
        }

        private void HandleAssemblyKey(AssemblyEncryptionInfo assemblyInfo)
        {
            Log.Debug(StringTable.GetString(25141) + assemblyInfo.AssemblyName + StringTable.GetString(25114) + loadedAssemblies.DumpToString<string>());
            LoadAssembly(assemblyInfo.AssemblyName, assemblyInfo.EncryptionKey);
        }

        private bool IsModuleLoaded(string assemblyName)
        {
            if (moduleCatalog.Exists(assemblyName))
                return loadedAssemblies.Contains(assemblyName);
            return false;
        }

        private void LoadAssembly(string assemblyName, string encryptionKey)
        {
            // Loading the same module twice is an error rather than a no-op. A name absent from
            // the catalog is never considered loaded, so it always passes this check.
            if (IsModuleLoaded(assemblyName))
                throw new InvalidOperationException(StringTable.GetString(25097) + assemblyName + StringTable.GetString(25089));

            // The encrypted and plain lookups are independent: a name present in both maps loads
            // both files, and a name in neither only produces two debug messages.
            if (encryptedModuleFiles.TryGetValue(assemblyName, out var encryptedFile))
            {
                LoadEncryptedModule(encryptionKey, encryptedFile);
            }
            else
            {
                Log.Debug(StringTable.GetString(25332) + assemblyName + StringTable.GetString(25314) + encryptedModuleFiles.Keys.DumpToString<string>());
            }

            if (plainModuleFiles.TryGetValue(assemblyName, out var plainFile))
            {
                // The plain loader receives the same key as the encrypted one.
                LoadPlainModule(encryptionKey, plainFile);
                return;
            }
            Log.Debug(StringTable.GetString(25332) + assemblyName + StringTable.GetString(25274) + plainModuleFiles.Keys.DumpToString<string>());
        }
    }
}
